/*
 * Shows a SolidWorks part's or assembly's mass properties in a dark-themed window, compares them
 * across every configuration, and reports the area of faces the user has selected. The constructor
 * reads the active document and its configuration names, then builds the controls. Selecting the
 * initial configuration is held back until the form is first shown. RunCalculation and the compare
 * flow both post their work back onto the UI thread and share the _computing flag, so only one
 * calculation runs at a time. ComputeMassData fills a MassData record that feeds the cards, the
 * compare grid and the clipboard text; the CSV, TSV and HTML exports write out whatever the grid
 * currently holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace GarsaLor
{
    /// <summary>
    /// Modal-style tool window bound to the document that was active when it was created; every
    /// calculation reads that same _model, even if the user later switches documents.
    /// </summary>
    public class FormAnalisisPropiedades : Form
    {
        private readonly SldWorks    _swApp;
        /// <summary>
        /// Captured once in the constructor and never reassigned; guaranteed non-null and a part or
        /// assembly, or the constructor throws.
        /// </summary>
        private readonly SolidWorks.Interop.sldworks.ModelDoc2 _model;
        /// <summary>
        /// File name without extension, or the window title when the document has no saved path;
        /// used in the header, the export file name and the exported HTML.
        /// </summary>
        private readonly string      _docName;
        /// <summary>
        /// Never empty: the constructor adds a single placeholder name when the document reports
        /// none, so indexing [0] is always valid.
        /// </summary>
        private readonly string[]    _configNames;

        /// <summary>
        /// Last single-configuration result; BtnCopy_Click reads it, so it may be null until the
        /// first calculation finishes.
        /// </summary>
        private MassData _currentData;
        /// <summary>
        /// Shared busy flag for both the single calculation and the multi-configuration comparison;
        /// while set, RunCalculation and BtnCompare_Click return without doing anything.
        /// </summary>
        private bool     _computing;
        /// <summary>
        /// Results collected one per configuration during a comparison, in the same order as
        /// _configNames.
        /// </summary>
        private List<MassData> _compareQueueResults;
        /// <summary>
        /// Position in _configNames of the next configuration to compute; when it reaches the array
        /// length, the comparison is finalised.
        /// </summary>
        private int      _compareQueueIndex;
        /// <summary>
        /// Configuration active when the comparison started, so it can be reactivated afterwards;
        /// an empty value disables the restore.
        /// </summary>
        private string   _compareOriginalConfig;
        /// <summary>
        /// Becomes true only in OnShown; until then, RunCalculation parks its request in
        /// _pendingConfigName instead of posting work to a form that has no message loop yet.
        /// </summary>
        private bool     _uiReady;
        /// <summary>
        /// Most recent configuration requested before the form was shown; a later request
        /// overwrites an earlier one, so only the last is computed.
        /// </summary>
        private string   _pendingConfigName;
        /// <summary>
        /// Fixed palette for the dark theme; the painting handlers combine these with alpha values
        /// to build borders, glows and dimmed labels.
        /// </summary>
        private static readonly Color ClrBg      = Color.FromArgb(14, 15, 23);
        private static readonly Color ClrCard    = Color.FromArgb(20, 22, 36);
        private static readonly Color ClrCard2   = Color.FromArgb(17, 19, 30);
        private static readonly Color ClrBorder  = Color.FromArgb(32, 35, 54);
        private static readonly Color ClrBlue    = Color.FromArgb(122, 162, 247);
        private static readonly Color ClrCyan    = Color.FromArgb(0, 210, 215);
        private static readonly Color ClrGreen   = Color.FromArgb(48, 196, 119);
        private static readonly Color ClrAmber   = Color.FromArgb(255, 193,  37);
        private static readonly Color ClrRed     = Color.FromArgb(232,  78,  78);
        private static readonly Color ClrViolet  = Color.FromArgb(160, 110, 255);
        private static readonly Color ClrTextPrim= Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec = Color.FromArgb(110, 115, 155);
        private static readonly Color ClrTextDim = Color.FromArgb( 55,  60,  90);

        /// <summary>
        /// Shared static fonts used by every instance of the form and by the owner-drawn painting.
        /// </summary>
        private static readonly Font FntTitle  = new Font("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Font FntSub    = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        private static readonly Font FntNormal = new Font("Segoe UI", 9f,   FontStyle.Regular);
        private static readonly Font FntBold   = new Font("Segoe UI", 9f,   FontStyle.Bold);
        private static readonly Font FntSmall  = new Font("Segoe UI", 8f,   FontStyle.Regular);
        private static readonly Font FntSmallB = new Font("Segoe UI", 8f,   FontStyle.Bold);
        private static readonly Font FntMono   = new Font("Consolas", 8.5f, FontStyle.Regular);
        private static readonly Font FntIcon   = new Font("Segoe UI Symbol", 22f);
        private static readonly Font FntValBig = new Font("Segoe UI", 14f, FontStyle.Bold);
        /// <summary>
        /// W is the client width in pixels that the header, the selection panel and the divider
        /// stretch across.
        /// </summary>
        private const int W   = 960;
        /// <summary>
        /// MX is the left margin in pixels; it is also subtracted from widths to leave room on the
        /// right of painted strips and cards.
        /// </summary>
        private const int MX  = 20;

        private TabControl _tabs;
        private TabPage    _tabProps;
        private TabPage    _tabCompare;
        private ComboBox   _cbConfig;
        private Label      _lblStatus;
        private Panel      _panelCards;
        private Button     _btnRefresh;
        private Button     _btnCopy;
        private Button     _btnClose;

        private Panel      _panelSelArea;
        private Label      _lblSelAreaVal;
        private Label      _lblSelAreaInfo;
        private Button     _btnCalcSel;

        private DataGridView _grid;
        private Button       _btnCompare;
        private Button       _btnExport;
        private Label        _lblCompareStatus;

        /// <summary>
        /// Throws when there is no active document, or when it is neither a part nor an assembly.
        /// The window is therefore never built for drawings or empty sessions.
        /// </summary>
        public FormAnalisisPropiedades(SldWorks swApp)
        {
            _swApp = swApp ?? throw new ArgumentNullException("swApp");
            _model = swApp.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;

            if (_model == null) throw new InvalidOperationException("No hay ningún documento activo.");
            int docType = _model.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART &&
                docType != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Solo disponible para Piezas (.SLDPRT) y Ensamblajes (.SLDASM).");

            // An unsaved document has an empty path, so the title, and then a fixed fallback, take
            // over.
            string fileName = Path.GetFileNameWithoutExtension(_model.GetPathName());
            _docName = !string.IsNullOrEmpty(fileName) ? fileName : _model.GetTitle() ?? "Documento";

            // The configuration names come back as an untyped object array; null entries are
            // skipped, and an empty result falls back to one placeholder name.
            object[] cfgs = _model.GetConfigurationNames() as object[];
            List<string> names = new List<string>();
            if (cfgs != null) foreach (object x in cfgs) if (x != null) names.Add(x.ToString());
            if (names.Count == 0) names.Add("Default");
            _configNames = names.ToArray();

            // Must run before _cbConfig is touched below, because BuildUI creates the combo box
            // and fills its items.
            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);

            // Setting SelectedIndex raises SelectedIndexChanged, which calls RunCalculation.
            // Because _uiReady is still false at this point, the name is only stored as pending.
            // If the active name is not in the list, index 0 is used.
            string active = _model.GetActiveConfiguration()?.Name ?? _configNames[0];
            int idx = Array.IndexOf(_configNames, active);
            _cbConfig.SelectedIndex = idx >= 0 ? idx : 0;
        }


        /// <summary>
        /// First point where the handle exists and the message loop is running. It marks the UI as
        /// ready and runs the calculation that was deferred during construction, unless one is
        /// already in progress.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _uiReady = true;

            if (!_computing && !string.IsNullOrWhiteSpace(_pendingConfigName))
            {
                // The pending name is cleared before calling RunCalculation, so the same request
                // cannot be replayed.
                string cfg = _pendingConfigName;
                _pendingConfigName = null;
                RunCalculation(cfg);
            }
        }
        /// <summary>
        /// Lays out every control at absolute pixel positions in a fixed-size, non-resizable,
        /// topmost window. The band from top to bottom is: header (0–70), configuration row (78),
        /// status (110), tabs (128–508), selection-area panel (508–596), divider (596), and buttons
        /// (604).
        /// </summary>
        private void BuildUI()
        {
            this.Text            = "Propiedades & Masa - AlredexTools";
            FormBorderStyle      = FormBorderStyle.FixedSingle;
            MaximizeBox          = false;
            MinimizeBox          = false;
            StartPosition        = FormStartPosition.CenterParent;
            // Keeping the window topmost leaves it visible while the user clicks faces in the CAD
            // window for the selection-area feature.
            TopMost              = true;
            BackColor            = ClrBg;
            Font                 = FntNormal;
            ClientSize           = new Size(W, 636);

            Panel hdr = new Panel
            {
                Location  = new Point(0, 0),
                Size      = new Size(W, 70),
                BackColor = Color.FromArgb(10,11,18)
            };
            hdr.Paint += PaintHeader;
            Controls.Add(hdr);

            Label lblCfg = new Label
            {
                Text      = "Configuración:",
                Font      = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(MX, 82)
            };
            Controls.Add(lblCfg);

            _cbConfig = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = FntNormal,
                BackColor     = ClrCard,
                ForeColor     = ClrTextPrim,
                FlatStyle     = FlatStyle.Flat,
                Location      = new Point(120, 78),
                Size          = new Size(200, 24),
                DropDownWidth = 200
            };
            foreach (string c in _configNames) _cbConfig.Items.Add(c);
            // Both the combo box and the refresh button route through RunCalculation, which
            // ignores the call while _computing is set.
            _cbConfig.SelectedIndexChanged += (s, e) => RunCalculation(_cbConfig.SelectedItem?.ToString());
            Controls.Add(_cbConfig);

            _btnRefresh = MakeBtn("↺ Recalcular", 332, 78, 110, 24, ClrCard, ClrBlue);
            _btnRefresh.Click += (s, e) => RunCalculation(_cbConfig.SelectedItem?.ToString());
            Controls.Add(_btnRefresh);

            _lblStatus = new Label
            {
                Text      = "Calculando...",
                Font      = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(MX, 110)
            };
            Controls.Add(_lblStatus);

            _tabs = new TabControl
            {
                Location  = new Point(MX, 128),
                Size      = new Size(W - MX*2, 380),
                Font      = FntSmall,
                BackColor = ClrBg
            };
            // Switches the tabs to owner drawing before they are added, so the DrawItem handler
            // paints them.
            StyleTabControl(_tabs);
            Controls.Add(_tabs);

            _tabProps = new TabPage { Text = "  Propiedades  ", BackColor = ClrBg, Padding = new Padding(0) };
            _tabs.TabPages.Add(_tabProps);

            _panelCards = new Panel { Dock = DockStyle.Fill, BackColor = ClrBg, AutoScroll = true };
            _tabProps.Controls.Add(_panelCards);

            _tabCompare = new TabPage { Text = "  Comparar Configs  ", BackColor = ClrBg, Padding = new Padding(0) };
            _tabs.TabPages.Add(_tabCompare);
            // Runs after _tabs is created, because BuildCompareTab sizes the grid from
            // _tabs.Width.
            BuildCompareTab();

            _panelSelArea = new Panel
            {
                Location  = new Point(0, 508),
                Size      = new Size(W, 88),
                BackColor = Color.FromArgb(11, 12, 20)
            };
            _panelSelArea.Paint += PaintSelAreaPanel;
            Controls.Add(_panelSelArea);

            // The button's coordinates are relative to _panelSelArea, not the form, because it is
            // added to that panel.
            _btnCalcSel = MakeBtn("⬡ Calcular selección", MX, 44, 168, 32, ClrCard, ClrGreen);
            _btnCalcSel.Click += BtnCalcSel_Click;
            _panelSelArea.Controls.Add(_btnCalcSel);

            // This font is created per instance rather than taken from the shared statics.
            _lblSelAreaVal = new Label
            {
                Text      = "—",
                Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = ClrGreen,
                BackColor = Color.Transparent,
                AutoSize  = true,
                Location  = new Point(216, 40)
            };
            _panelSelArea.Controls.Add(_lblSelAreaVal);

            _lblSelAreaInfo = new Label
            {
                Text      = "Selecciona caras en SolidWorks y pulsa el botón Calcular selección",
                Font      = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize  = false,
                Size      = new Size(560, 16),
                Location  = new Point(216, 72)
            };
            _panelSelArea.Controls.Add(_lblSelAreaInfo);

            // Button row sits 604 px down; the one-pixel divider is drawn 8 px above it, at 596,
            // which is exactly where the 88 px selection panel starting at 508 ends.
            const int BTN_Y = 604;
            _btnCopy    = MakeBtn("📋 Copiar datos", MX, BTN_Y, 150, 30, ClrCard, ClrCyan);
            _btnClose   = MakeBtn("Cerrar", 840, BTN_Y, 100, 30, ClrCard, ClrTextSec);
            _btnCopy.Click    += BtnCopy_Click;
            _btnClose.Click   += (s, e) => Close();
            Controls.Add(_btnCopy);
            Controls.Add(_btnClose);

            Panel div = new Panel
            {
                Location  = new Point(0, BTN_Y - 8),
                Size      = new Size(W, 1),
                BackColor = ClrBorder
            };
            Controls.Add(div);
        }

        /// <summary>
        /// Passes an empty rectangle when the sender is not a Panel, and shows a fixed subtitle
        /// when the document name is blank.
        /// </summary>
        private void PaintHeader(object sender, PaintEventArgs e)
        {
            Panel p = sender as Panel;
            Rectangle rc = p != null ? p.ClientRectangle : Rectangle.Empty;
            string sub = string.IsNullOrWhiteSpace(_docName) ? "Propiedades y masa" : _docName;
            AlredexFormTheme.PaintHeader(e.Graphics, rc, sub);
        }

        /// <summary>
        /// Creates the compare tab's status label, its two buttons and the grid. Export starts
        /// disabled and is re-enabled by SetControlsEnabledForBusyState only once the grid has
        /// rows.
        /// </summary>
        private void BuildCompareTab()
        {
            _lblCompareStatus = new Label
            {
                Text      = "Haz clic en 'Comparar todas' para calcular todas las configuraciones.",
                Font      = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Location  = new Point(8, 8),
                Size      = new Size(500, 18)
            };
            _tabCompare.Controls.Add(_lblCompareStatus);

            _btnCompare = MakeBtn("📊 Comparar todas las configuraciones", 8, 30, 300, 28, ClrCard, ClrBlue);
            _btnCompare.Click += BtnCompare_Click;
            _tabCompare.Controls.Add(_btnCompare);
            _btnExport = MakeBtn("⬇ Exportar tabla", 316, 30, 160, 28, ClrCard, ClrGreen);
            _btnExport.Enabled = false;
            _btnExport.Click += BtnExport_Click;
            _tabCompare.Controls.Add(_btnExport);

            // Width is the tab control's width minus 56 px, so the grid stays inside the tab page.
            // Rows auto-size and cells wrap, so long material names or error messages grow the row
            // instead of being cut.
            _grid = new DataGridView
            {
                Location              = new Point(8, 66),
                Size                  = new Size(_tabs.Width - 40 - 16, 286),
                BackgroundColor       = ClrCard2,
                GridColor             = ClrBorder,
                BorderStyle           = BorderStyle.None,
                ColumnHeadersDefaultCellStyle = {
                    BackColor  = ClrCard,
                    ForeColor  = ClrTextSec,
                    Font       = FntSmallB
                },
                DefaultCellStyle = {
                    BackColor       = ClrCard2,
                    ForeColor       = ClrTextPrim,
                    Font            = FntSmall,
                    SelectionBackColor = Color.FromArgb(28, 32, 52),
                    SelectionForeColor = ClrTextPrim,
                    WrapMode        = DataGridViewTriState.True
                },
                AlternatingRowsDefaultCellStyle = {
                    BackColor = Color.FromArgb(18, 20, 32),
                    WrapMode  = DataGridViewTriState.True
                },
                RowHeadersVisible     = false,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                ReadOnly              = true,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode      = DataGridViewAutoSizeRowsMode.AllCells,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                ScrollBars            = ScrollBars.Vertical,
                Font                  = FntSmall,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight   = 36
            };
            // Header visual styles must be turned off, or the column header colours set above are
            // ignored.
            _grid.EnableHeadersVisualStyles  = false;
            _grid.ColumnHeadersBorderStyle   = DataGridViewHeaderBorderStyle.Single;
            _tabCompare.Controls.Add(_grid);
        }
        /// <summary>
        /// Entry point for single-configuration calculations. It ignores empty names and calls made
        /// while busy, defers calls made before the form is shown, and otherwise marks the form
        /// busy, clears the cards and disables the inputs. The actual work is posted with
        /// BeginInvoke, so this handler returns first and the computation runs later, still on the
        /// UI thread.
        /// </summary>
        private void RunCalculation(string configName)
        {
            if (string.IsNullOrEmpty(configName) || _computing) return;

            if (!_uiReady || !IsHandleCreated)
            {
                _pendingConfigName = configName;
                return;
            }

            _computing = true;
            _lblStatus.Text      = "⠋ Calculando...";
            _lblStatus.ForeColor = ClrCyan;
            // Old cards are removed right away, so stale values are never shown next to the
            // "calculating" status.
            _panelCards.Controls.Clear();
            SetControlsEnabledForBusyState(false);

            this.BeginInvoke(new Action(delegate
            {
                try
                {
                    // Stored before display, so the copy button always works on the same data the
                    // cards show.
                    _currentData = ComputeMassData(configName);
                    DisplayData(_currentData);
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "AnalisisPropiedades", "RunCalculation");
                    _lblStatus.Text      = "✕ Error: " + ex.Message;
                    _lblStatus.ForeColor = ClrRed;
                }
                finally
                {
                    // The finally block clears the busy flag and re-enables the controls even when
                    // ComputeMassData or DisplayData throws; otherwise the form would stay locked.
                    _computing = false;
                    SetControlsEnabledForBusyState(true);
                }
            }));
        }

        /// <summary>
        /// Never throws: any failure is caught and returned as a MassData with IsValid false and
        /// the message in ErrorMsg. Callers can therefore treat each configuration's result
        /// uniformly.
        /// </summary>
        private MassData ComputeMassData(string configName)
        {
            MassData d = new MassData { ConfigName = configName };
            try
            {
                string activeCfg = _model.GetActiveConfiguration()?.Name ?? "";
                // Activates the requested configuration when it differs from the active one,
                // comparing names without regard to case, so the mass properties reflect it. The
                // configuration is left active afterwards; only the compare flow switches back.
                if (!string.Equals(configName, activeCfg, StringComparison.OrdinalIgnoreCase))
                    _model.ShowConfiguration2(configName);

                ModelDocExtension ext  = _model.Extension;
                IMassProperty     mass = ext.CreateMassProperty();
                if (mass == null) { d.IsValid = false; d.ErrorMsg = "No se pudo crear IMassProperty."; return d; }

                // Requests system units, so mass is in kg, volume in m³, area in m², density in
                // kg/m³ and the centre of mass in metres; the field names and the later
                // conversions depend on this.
                mass.UseSystemUnits = true;
                d.MassKg      = mass.Mass;
                d.VolumeM3    = mass.Volume;
                d.AreaM2      = mass.SurfaceArea;
                d.DensityKgM3 = mass.Density;

                // The centre of mass comes back in metres and is scaled by 1000 to millimetres;
                // for example, 0.0125 m becomes 12.5 mm. When the array is missing or shorter than
                // three, the CoG fields are left untouched.
                double[] com = mass.CenterOfMass as double[];
                if (com != null && com.Length >= 3)
                {
                    d.CogX = com[0] * 1000.0;
                    d.CogY = com[1] * 1000.0;
                    d.CogZ = com[2] * 1000.0;
                }

                // The dash placeholder is kept whenever no lookup below finds a non-blank
                // material.
                d.Material = "—";
                try
                {
                    string matName = null;
                    // Only parts expose the material name this way; for assemblies, the cast gives
                    // null and the lookup falls through to custom properties.
                    SolidWorks.Interop.sldworks.IPartDoc partDoc = _model as SolidWorks.Interop.sldworks.IPartDoc;
                    if (partDoc != null)
                    {
                        string database = "";
                        matName = partDoc.GetMaterialPropertyName2(configName, out database);
                    }

                    if (!string.IsNullOrWhiteSpace(matName))
                    {
                        d.Material = matName;
                    }
                    else
                    {
                        // Searches the configuration's own custom properties first, then those for
                        // the empty configuration name, stopping at the first non-blank value.
                        string[] candidates = new string[] { configName, "" };
                        foreach (string cfgCandidate in candidates)
                        {
                            try
                            {
                                CustomPropertyManager cpmMat = _model.Extension.get_CustomPropertyManager(cfgCandidate);
                                if (cpmMat == null) continue;

                                string valOut  = "";
                                string resVal  = "";
                                bool   wasRes  = false;
                                // The second argument (false) asks for a value that is not taken
                                // from cache. Get5 returns both the raw text and the resolved
                                // value.
                                cpmMat.Get5("Material", false, out valOut, out resVal, out wasRes);

                                // The resolved value is preferred, because the raw text may be an
                                // expression; the raw text is used only when the resolved value is
                                // blank.
                                string material = !string.IsNullOrWhiteSpace(resVal) ? resVal
                                               : !string.IsNullOrWhiteSpace(valOut) ? valOut
                                               : null;

                                if (!string.IsNullOrWhiteSpace(material))
                                {
                                    d.Material = material;
                                    break;
                                }
                            }
                            catch { /* siguiente candidato */ }
                        }
                    }
                }
                catch { d.Material = "—"; }

                // Only reached when mass, volume, area and density were all read without an
                // exception.
                d.IsValid = true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "AnalisisPropiedades", "ComputeMassData");
                d.IsValid  = false;
                d.ErrorMsg = ex.Message;
            }
            return d;
        }
        /// <summary>
        /// Rebuilds the Properties tab from one result. An invalid result shows only the error in
        /// the status label; a valid one lays out two rows of paired cards, a full-width material
        /// row and the centre-of-gravity card. It then sets the scroll extent to the final y
        /// position.
        /// </summary>
        private void DisplayData(MassData d)
        {
            _panelCards.Controls.Clear();

            if (!d.IsValid)
            {
                _lblStatus.Text      = "✕ " + d.ErrorMsg;
                _lblStatus.ForeColor = ClrRed;
                return;
            }

            _lblStatus.Text      = "✔  Config: " + d.ConfigName + "  ·  Calculado correctamente";
            _lblStatus.ForeColor = ClrGreen;

            // Splits the panel width into two columns with an 8 px gap. For example, with a client
            // width of 900, cw = (892 / 2) − 4 = 442, and the second column starts at 10 + 450 =
            // 460.
            int cw   = (_panelCards.ClientSize.Width - 8) / 2 - 4;
            int yRow = 8;

            AddBigCard(_panelCards, 10 + 0 * (cw + 8), yRow, cw, 80,
                "MASA", FormatMass(d.MassKg), FormatMassUnit(d.MassKg), ClrBlue);
            AddBigCard(_panelCards, 10 + 1 * (cw + 8), yRow, cw, 80,
                "DENSIDAD", $"{d.DensityKgM3/1000.0:F3}", "g/cm³", ClrViolet);
            // Each row of big cards is 80 px tall plus an 8 px gap.
            yRow += 88;

            AddBigCard(_panelCards, 10 + 0 * (cw + 8), yRow, cw, 80,
                "VOLUMEN", FormatVolume(d.VolumeM3),
                d.VolumeM3 * 1e6 >= 1000 ? "cm³" : "mm³", ClrCyan);
            AddBigCard(_panelCards, 10 + 1 * (cw + 8), yRow, cw, 80,
                "ÁREA SUPERFICIAL", FormatArea(d.AreaM2),
                d.AreaM2 * 1e4 >= 100 ? "cm²" : "mm²", ClrGreen);
            yRow += 88;

            AddRowCard(_panelCards, 10, yRow, _panelCards.ClientSize.Width - (MX + 8), 42,
                "Material", d.Material, ClrAmber);
            yRow += 50;

            Panel cogPanel = new Panel
            {
                Location  = new Point(10, yRow),
                Size      = new Size(_panelCards.ClientSize.Width - (MX + 8), 68),
                BackColor = ClrCard
            };
            // The closure captures this call's d, so later repaints keep showing the values this
            // card was built with, even if _currentData changes.
            cogPanel.Paint += (s, pe) => PaintCogCard(pe, cogPanel.ClientRectangle, d);
            _panelCards.Controls.Add(cogPanel);
            yRow += 76;

            // Without an explicit minimum size, AutoScroll would not know how tall the painted
            // content is, and the last card could be clipped.
            _panelCards.AutoScrollMinSize = new Size(0, yRow + 8);
        }
        /// <summary>
        /// Adds a panel that paints itself on every repaint: a faint accent border, a top glow
        /// strip with a brighter first third, a tinted label, the large value, and the unit placed
        /// right after the value's measured width.
        /// </summary>
        private void AddBigCard(Control parent, int x, int y, int w, int h,
            string label, string value, string unit, Color accent)
        {
            Panel p = new Panel { Location = new Point(x,y), Size = new Size(w,h), BackColor = ClrCard };
            p.Paint += (s, pe) =>
            {
                Graphics g = pe.Graphics;
                Rectangle rc = p.ClientRectangle;
                g.SmoothingMode      = SmoothingMode.AntiAlias;
                g.TextRenderingHint  = TextRenderingHint.ClearTypeGridFit;

                using (Pen pen = new Pen(Color.FromArgb(45, accent)))
                    g.DrawRoundedRect(pen, new Rectangle(0,0,rc.Width-1,rc.Height-1), 6);
                // The glow strip starts at x = 10 and is MX narrower than the card, leaving
                // margins on both sides.
                int glowW = rc.Width - MX;
                using (SolidBrush gb = new SolidBrush(Color.FromArgb(28, accent)))
                    g.FillRectangle(gb, 10, 0, glowW, 3);
                using (SolidBrush accent2b = new SolidBrush(accent))
                    g.FillRoundedRect(accent2b, new Rectangle(10, 0, glowW/3, 3), 1);

                using (SolidBrush lbl = new SolidBrush(Color.FromArgb(160, accent)))
                    g.DrawString(label, FntSmall, lbl, 10, 10);
                using (SolidBrush val = new SolidBrush(ClrTextPrim))
                    g.DrawString(value, FntValBig, val, 10, 28);

                // The value is measured with the same font it was drawn in, so the unit lands 4 px
                // after its actual right edge whatever the number's length.
                float vw = g.MeasureString(value, FntValBig).Width;
                using (SolidBrush uni = new SolidBrush(ClrTextSec))
                    g.DrawString(unit, FntSmall, uni, 10 + vw + 4, 38);
            };
            parent.Controls.Add(p);
        }

        /// <summary>
        /// Key/value row card with a 3 px accent bar on the left. The key sits in a 100 px column,
        /// and the value starts at x = 110 and is trimmed with an ellipsis on a single line when
        /// too long.
        /// </summary>
        private void AddRowCard(Control parent, int x, int y, int w, int h,
            string key, string value, Color accent)
        {
            Panel p = new Panel { Location = new Point(x,y), Size = new Size(w,h), BackColor = ClrCard };
            p.Paint += (s, pe) =>
            {
                Graphics g = pe.Graphics;
                Rectangle rc = p.ClientRectangle;
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                using (Pen pen = new Pen(ClrBorder))
                    g.DrawRoundedRect(pen, new Rectangle(0,0,rc.Width-1,rc.Height-1), 6);
                using (SolidBrush ab = new SolidBrush(accent))
                    g.FillRoundedRect(ab, new Rectangle(0, 8, 3, rc.Height - 16), 2);
                using (SolidBrush ks = new SolidBrush(ClrTextSec))
                    g.DrawString(key + ":", FntSmall, ks,
                        new RectangleF(12, 0, 100, rc.Height),
                        new StringFormat { LineAlignment = StringAlignment.Center });
                using (SolidBrush vs = new SolidBrush(ClrTextPrim))
                    g.DrawString(value, FntBold, vs,
                        new RectangleF(110, 0, rc.Width-120, rc.Height),
                        new StringFormat { LineAlignment = StringAlignment.Center,
                            Trimming = StringTrimming.EllipsisCharacter,
                            FormatFlags = StringFormatFlags.NoWrap });
            };
            parent.Controls.Add(p);
        }

        /// <summary>
        /// Paints the centre-of-gravity card: background, border, accent bar and title, then three
        /// equal columns for X, Y and Z. Each column has a tinted axis letter and the value in
        /// millimetres with three decimals.
        /// </summary>
        private void PaintCogCard(PaintEventArgs pe, Rectangle rc, MassData d)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush bg = new SolidBrush(ClrCard))
                g.FillRoundedRect(bg, rc, 6);
            using (Pen pen = new Pen(ClrBorder))
                g.DrawRoundedRect(pen, new Rectangle(0,0,rc.Width-1,rc.Height-1), 6);
            using (SolidBrush ab = new SolidBrush(ClrGreen))
                g.FillRoundedRect(ab, new Rectangle(0, 8, 3, rc.Height - 16), 2);
            using (SolidBrush lbl = new SolidBrush(Color.FromArgb(160, ClrGreen)))
                g.DrawString("CENTRO DE GRAVEDAD  (mm)", FntSmall, lbl, 10, 8);

            Color[] axisColors = new Color[] {
                Color.FromArgb(232, 78, 78),
                Color.FromArgb(48, 196, 119),
                Color.FromArgb(122, 162, 247)
            };
            string[] axisLabels = new string[] { "X", "Y", "Z" };
            double[] axisVals   = new double[] { d.CogX, d.CogY, d.CogZ };

            // The usable width minus MX is split in three; for example, a 880 px card gives colW =
            // 286, so the columns start at x = 10, 296 and 582.
            int colW = (rc.Width - MX) / 3;
            for (int i = 0; i < 3; i++)
            {
                int cx = 10 + i * colW;
                using (SolidBrush labb = new SolidBrush(Color.FromArgb(120, axisColors[i])))
                    g.DrawString(axisLabels[i], FntSmallB, labb, cx, 28);
                using (SolidBrush vals = new SolidBrush(ClrTextPrim))
                    g.DrawString($"{axisVals[i]:F3}", FntBold, vals, cx + 14, 26);
            }
        }
        /// <summary>
        /// Starts a comparison of every configuration. It sets the shared busy flag, resets the
        /// queue, remembers the active configuration for later restoration and clears the grid,
        /// then posts the first step instead of looping in place.
        /// </summary>
        private void BtnCompare_Click(object sender, EventArgs e)
        {
            if (_computing) return;
            _computing = true;
            _compareQueueResults = new List<MassData>(_configNames.Length);
            _compareQueueIndex = 0;
            _compareOriginalConfig = _model.GetActiveConfiguration()?.Name ?? "";
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            _lblCompareStatus.Text = $"⠋ Calculando configuraciones... 0/{_configNames.Length}";
            _lblCompareStatus.ForeColor = ClrCyan;
            SetControlsEnabledForBusyState(false);

            // Posting each step separately lets the UI process messages, including the progress
            // text, between configurations.
            this.BeginInvoke(new Action(CompareNextConfiguration));
        }

        /// <summary>
        /// One step of the comparison chain. It computes the configuration at the current index,
        /// advances the index, updates the progress text and posts itself again. When the index
        /// passes the end, it finalises instead. Because ComputeMassData returns failures as
        /// invalid results, a failing configuration becomes an error row rather than stopping the
        /// run.
        /// </summary>
        private void CompareNextConfiguration()
        {
            try
            {
                if (_compareQueueIndex >= _configNames.Length)
                {
                    FinalizarComparacion();
                    return;
                }

                string config = _configNames[_compareQueueIndex];
                // Each call activates that configuration in the model, which is why the original
                // one is restored when the chain ends.
                _compareQueueResults.Add(ComputeMassData(config));
                _compareQueueIndex++;

                _lblCompareStatus.Text = $"⠋ Calculando configuraciones... {_compareQueueIndex}/{_configNames.Length}";
                _lblCompareStatus.ForeColor = ClrCyan;

                // The recursion goes through the message queue, not the call stack, so any number
                // of configurations is handled without deepening the stack.
                this.BeginInvoke(new Action(CompareNextConfiguration));
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "AnalisisPropiedades", "CompareNextConfiguration");
                // On an unexpected error, the original configuration is restored and the busy
                // state cleared, because the chain stops here and FinalizarComparacion will not
                // run.
                RestaurarConfiguracionOriginal();
                _lblCompareStatus.Text = "✕ Error: " + ex.Message;
                _lblCompareStatus.ForeColor = ClrRed;
                _computing = false;
                SetControlsEnabledForBusyState(true);
            }
        }

        /// <summary>
        /// Restores the starting configuration first, then fills the grid. The grid is filled
        /// before the controls are re-enabled, because SetControlsEnabledForBusyState enables
        /// export only when rows exist.
        /// </summary>
        private void FinalizarComparacion()
        {
            RestaurarConfiguracionOriginal();
            FillCompareGrid(_compareQueueResults);
            _lblCompareStatus.Text = $"✔  {_compareQueueResults.Count} configuraciones comparadas.";
            _lblCompareStatus.ForeColor = ClrGreen;
            _computing = false;
            SetControlsEnabledForBusyState(true);
        }

        /// <summary>
        /// Reactivates the configuration saved at the start of the comparison, if it is no longer
        /// active. Any error while switching is swallowed, so the comparison result is still shown.
        /// </summary>
        private void RestaurarConfiguracionOriginal()
        {
            if (string.IsNullOrWhiteSpace(_compareOriginalConfig)) return;
            try
            {
                string activeCfg = _model.GetActiveConfiguration()?.Name ?? "";
                if (!string.Equals(activeCfg, _compareOriginalConfig, StringComparison.OrdinalIgnoreCase))
                    _model.ShowConfiguration2(_compareOriginalConfig);
            }
            catch { }
        }

        /// <summary>
        /// Enables or disables every input that could start a calculation. Each control is
        /// null-checked, so the method tolerates being called before a control exists. Export
        /// additionally needs at least one grid row.
        /// </summary>
        private void SetControlsEnabledForBusyState(bool enabled)
        {
            if (_btnRefresh != null) _btnRefresh.Enabled = enabled;
            if (_cbConfig != null) _cbConfig.Enabled = enabled;
            if (_btnCompare != null) _btnCompare.Enabled = enabled;
            if (_btnCalcSel != null) _btnCalcSel.Enabled = enabled;
            if (_btnExport != null) _btnExport.Enabled = enabled && _grid != null && _grid.Rows.Count > 0;
        }

        /// <summary>
        /// Rebuilds the grid columns and rows from scratch. Valid results are converted to display
        /// units: volume m³×1e6 to cm³, area m²×1e4 to cm², and density ÷1000 to g/cm³. For
        /// example, 7850 kg/m³ becomes 7.850 g/cm³.
        /// </summary>
        private void FillCompareGrid(List<MassData> results)
        {
            _grid.Columns.Clear();
            _grid.Rows.Clear();

            string[] hdrs = { "Configuración", "Masa (kg)", "Volumen (cm³)",
                              "Área sup. (cm²)", "Densidad (g/cm³)",
                              "CoG X (mm)", "CoG Y (mm)", "CoG Z (mm)", "Material" };
            string[] keys = { "ConfigName", "MassKg", "VolumeCm3", "AreaCm2",
                              "DensityGcm3", "CogX", "CogY", "CogZ", "Material" };

            foreach (string h in hdrs)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, ReadOnly = true });

            foreach (MassData r in results)
            {
                // An invalid result keeps its row, placing "ERROR" in the mass column and the
                // message in the volume column, so every configuration still appears once.
                if (!r.IsValid) { _grid.Rows.Add(r.ConfigName, "ERROR", r.ErrorMsg, "", "", "", "", "", ""); continue; }
                _grid.Rows.Add(
                    r.ConfigName,
                    $"{r.MassKg:F4}",
                    $"{r.VolumeM3*1e6:F3}",
                    $"{r.AreaM2*1e4:F2}",
                    $"{r.DensityKgM3/1000:F3}",
                    $"{r.CogX:F3}",
                    $"{r.CogY:F3}",
                    $"{r.CogZ:F3}",
                    r.Material
                );
            }
        }
        /// <summary>
        /// Refuses when the grid is empty; otherwise it asks for a path and writes CSV, TSV or HTML
        /// according to the chosen filter. On success, it selects the new file in Explorer.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            if (_grid.Rows.Count == 0) { AlredexToast.Show(this, "No hay datos en la tabla para exportar.", ToastType.Warning, 3000); return; }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title      = "Exportar tabla de configuraciones";
                sfd.FileName   = "AlredexTools_Configs_" + _docName;
                sfd.Filter     = "CSV — Excel / LibreOffice / Google Sheets (*.csv)|*.csv|" +
                                 "TSV — Valores por tabulador (*.tsv)|*.tsv|" +
                                 "HTML — Tabla web (*.html)|*.html";
                sfd.FilterIndex = 1;
                sfd.DefaultExt  = "csv";

                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // FilterIndex is 1-based and follows the order of the three filter entries
                    // above, so 1 is CSV, 2 is TSV and 3 is HTML.
                    switch (sfd.FilterIndex)
                    {
                        case 1: ExportCsv(sfd.FileName, ','); break;
                        case 2: ExportCsv(sfd.FileName, '\t'); break;
                        case 3: ExportHtml(sfd.FileName); break;
                    }

                    AlredexToast.Show(this, "Tabla exportada correctamente.", ToastType.Success, 3000);
                    // Opening Explorer is a convenience; a failure there is ignored, so it cannot
                    // turn a successful export into an error toast.
                    try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{sfd.FileName}\""); } catch { }
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "AnalisisPropiedades", "BtnExport_Click");
                    AlredexToast.Show(this, "Error al exportar: " + ex.Message, ToastType.Error, 3000);
                }
            }
        }

        /// <summary>
        /// Writes the grid's header texts and then each row's cell texts, joined by the given
        /// separator, with each field quoted as needed. A null cell value becomes an empty field.
        /// The text is written as UTF-8.
        /// </summary>
        private void ExportCsv(string path, char sep)
        {
            StringBuilder sb = new StringBuilder();
            List<string> hdrs = new List<string>();
            foreach (DataGridViewColumn col in _grid.Columns)
                hdrs.Add(QuoteCsvField(col.HeaderText, sep));
            sb.AppendLine(string.Join(sep.ToString(), hdrs));

            foreach (DataGridViewRow row in _grid.Rows)
            {
                List<string> fields = new List<string>();
                foreach (DataGridViewCell cell in row.Cells)
                    fields.Add(QuoteCsvField(cell.Value?.ToString() ?? "", sep));
                sb.AppendLine(string.Join(sep.ToString(), fields));
            }

            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Wraps a field in double quotes, doubling any inner quotes, when it contains the
        /// separator, a quote or a line feed. For example, with a comma separator, 1,5 becomes
        /// "1,5" and a"b becomes "a""b".
        /// </summary>
        private static string QuoteCsvField(string value, char sep)
        {
            if (value.Contains(sep) || value.Contains('"') || value.Contains('\n'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Ampersands must be replaced first; otherwise the &amp; inside the entities added
        /// afterwards would be encoded a second time. For example, a&lt;b becomes a&amp;lt;b, not
        /// a&amp;amp;lt;b.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value
                .Replace("&",  "&amp;")
                .Replace("<",  "&lt;")
                .Replace(">",  "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'",  "&#39;");
        }

        /// <summary>
        /// Builds a standalone HTML page with embedded dark styling, a heading with the document
        /// name, an export timestamp and the grid as a table. Every header and cell is
        /// HTML-encoded.
        /// </summary>
        private void ExportHtml(string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"es\"><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>AlredexTools — Configs: " + HtmlEncode(_docName) + "</title>");
            sb.AppendLine("<style>\r\n" +
                "  body { font-family: 'Segoe UI', sans-serif; background:#0e0f17; color:#e4e6f4; padding:32px; }\r\n" +
                "  h2   { font-size:18px; margin-bottom:4px; color:#7aa2f7; }\r\n" +
                "  p    { font-size:12px; color:#6e739b; margin-bottom:20px; }\r\n" +
                "  table{ border-collapse:collapse; width:100%; font-size:12px; }\r\n" +
                "  th   { background:#161824; color:#6e739b; padding:10px 14px; text-align:left;\r\n" +
                "         border-bottom:2px solid #2a2d45; white-space:nowrap; }\r\n" +
                "  td   { padding:9px 14px; border-bottom:1px solid #1e2236; vertical-align:top; word-break:break-word; }\r\n" +
                "  tr:nth-child(even) td { background:#12141f; }\r\n" +
                "  tr:hover td { background:#1c1f30; }\r\n" +
                "  .footer { margin-top:24px; font-size:11px; color:#3b3f60; }\r\n" +
                "</style></head><body>");
            sb.AppendLine("<h2>Propiedades & Masa — " + HtmlEncode(_docName) + "</h2>");
            sb.AppendLine(String.Format("<p>Exportado el {0:dd/MM/yyyy HH:mm} · AlredexTools Plugin</p>", DateTime.Now));
            sb.AppendLine("<table><thead><tr>");

            foreach (DataGridViewColumn col in _grid.Columns)
                sb.Append("<th>" + HtmlEncode(col.HeaderText) + "</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (DataGridViewRow row in _grid.Rows)
            {
                sb.Append("<tr>");
                foreach (DataGridViewCell cell in row.Cells)
                    sb.Append("<td>" + HtmlEncode(cell.Value?.ToString() ?? "") + "</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");
            sb.AppendLine("<div class=\"footer\">Generado por AlredexTools · " + HtmlEncode(_docName) + "</div>");
            sb.AppendLine("</body></html>");

            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }
        /// <summary>
        /// Copies the last single-configuration result as aligned plain text, using the same unit
        /// selection as the cards. Without a valid result, it only shows a warning.
        /// </summary>
        private void BtnCopy_Click(object sender, EventArgs e)
        {
            if (_currentData == null || !_currentData.IsValid)
            { AlredexToast.Show(this, "No hay datos para copiar.", ToastType.Warning, 3000); return; }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== AlredexTools · Propiedades & Masa ===");
            sb.AppendLine("Documento   : " + _docName);
            sb.AppendLine("Config      : " + _currentData.ConfigName);
            sb.AppendLine("Masa        : " + FormatMass(_currentData.MassKg) + " " + FormatMassUnit(_currentData.MassKg));
            sb.AppendLine("Volumen     : " + FormatVolume(_currentData.VolumeM3) + " " + (_currentData.VolumeM3*1e6>=1000?"cm³":"mm³"));
            sb.AppendLine("Área sup.   : " + FormatArea(_currentData.AreaM2) + " " + (_currentData.AreaM2*1e4>=100?"cm²":"mm²"));
            sb.AppendLine($"Densidad    : {_currentData.DensityKgM3/1000:F3} g/cm³");
            sb.AppendLine($"CoG X       : {_currentData.CogX:F3} mm");
            sb.AppendLine($"CoG Y       : {_currentData.CogY:F3} mm");
            sb.AppendLine($"CoG Z       : {_currentData.CogZ:F3} mm");
            sb.AppendLine("Material    : " + _currentData.Material);

            // Clipboard access can throw when another process holds it open; that case is reported
            // with a toast instead of an exception.
            try { Clipboard.SetText(sb.ToString()); AlredexToast.Show(this, "Datos copiados al portapapeles.", ToastType.Success, 3000); }
            catch { AlredexToast.Show(this, "No se pudo acceder al portapapeles.", ToastType.Error, 3000); }
        }
        private static string FormatMass(double kg)
        {
            return GetMassDisplay(kg).Item1;
        }

        private static string FormatMassUnit(double kg)
        {
            return GetMassDisplay(kg).Item2;
        }

        /// <summary>
        /// Picks the largest unit that keeps the value at or above 1. For example, 2.5 kg shows as
        /// 2.500 kg, 0.25 kg as 250.00 g, 3e-5 kg as 30.00 mg, and 2.5e-7 kg as 250.00 µg.
        /// FormatMass and FormatMassUnit both call this, so number and unit always come from the
        /// same branch.
        /// </summary>
        private static (string, string) GetMassDisplay(double kg)
        {
            if (kg >= 1.0)    return ($"{kg:F3}", "kg");
            if (kg >= 0.001)  return ($"{kg*1000:F2}", "g");
            if (kg >= 0.000001) return ($"{kg*1e6:F2}", "mg");
            return ($"{kg*1e9:F2}", "µg");
        }
        /// <summary>
        /// Shows cm³ from 1000 cm³ upward, and mm³ below that. For example, 0.002 m³ becomes
        /// "2000.00" (cm³), while 0.0005 m³ is 500 cm³ and so becomes "500000.00" (mm³). The
        /// callers choose the unit with the same threshold.
        /// </summary>
        private static string FormatVolume(double m3)
        {
            double cm3 = m3 * 1e6;
            if (cm3 >= 1000) return $"{cm3:F2}";
            return $"{m3*1e9:F2}";
        }

        /// <summary>
        /// Shows cm² from 100 cm² upward, and mm² below that. For example, 0.02 m² becomes "200.00"
        /// (cm²), while 0.005 m² is 50 cm² and so becomes "5000.00" (mm²).
        /// </summary>
        private static string FormatArea(double m2)
        {
            double cm2 = m2 * 1e4;
            if (cm2 >= 100) return $"{cm2:F2}";
            return $"{m2*1e6:F2}";
        }
        private static Button MakeBtn(string text, int x, int y, int w, int h, Color bg, Color fg)
        {
            return AlredexFormTheme.CreateActionButton(text, x, y, w, h, bg, fg, FntSmall);
        }

        /// <summary>
        /// Owner-draws each tab header. The selected tab gets a lighter background, blue bold text
        /// and a 2 px blue underline; the others get darker fill and secondary text. The page
        /// titles are trimmed because their text is padded with spaces.
        /// </summary>
        private static void StyleTabControl(TabControl tc)
        {
            tc.DrawMode    = TabDrawMode.OwnerDrawFixed;
            tc.ItemSize    = new Size(120, 26);
            tc.Padding     = new Point(10, 4);
            tc.DrawItem += (s, e) =>
            {
                Graphics g = e.Graphics;
                bool sel = (e.Index == tc.SelectedIndex);
                Color bg = sel ? Color.FromArgb(20, 22, 36) : Color.FromArgb(12, 13, 20);
                Color fg = sel ? ClrBlue : ClrTextSec;
                using (SolidBrush b = new SolidBrush(bg))
                    g.FillRectangle(b, e.Bounds);
                if (sel) using (SolidBrush ind = new SolidBrush(ClrBlue))
                    g.FillRectangle(ind, e.Bounds.X, e.Bounds.Bottom-2, e.Bounds.Width, 2);
                using (SolidBrush tb = new SolidBrush(fg))
                {
                    StringFormat sf = new StringFormat { Alignment=StringAlignment.Center, LineAlignment=StringAlignment.Center };
                    g.DrawString(tc.TabPages[e.Index].Text.Trim(), sel ? FntSmallB : FntSmall, tb, e.Bounds, sf);
                }
            };
        }
        /// <summary>
        /// Paints the selection-area panel's chrome: background, top and bottom border lines, a 28
        /// px title strip with its separator and accent bar, and a vertical divider at x = 204. The
        /// divider sits between the button (ending at x = 188) and the value label (starting at x =
        /// 216).
        /// </summary>
        private void PaintSelAreaPanel(object sender, PaintEventArgs e)
        {
            Graphics g  = e.Graphics;
            Rectangle rc = _panelSelArea.ClientRectangle;
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush bgb = new SolidBrush(Color.FromArgb(11, 12, 20)))
                g.FillRectangle(bgb, rc);
            using (Pen pen = new Pen(ClrBorder))
            {
                g.DrawLine(pen, 0, 0, rc.Width, 0);
                g.DrawLine(pen, 0, rc.Height - 1, rc.Width, rc.Height - 1);
            }

            using (SolidBrush hb = new SolidBrush(Color.FromArgb(16, 17, 28)))
                g.FillRectangle(hb, 0, 0, rc.Width, 28);
            using (Pen sep = new Pen(ClrBorder))
                g.DrawLine(sep, 0, 28, rc.Width, 28);
            using (SolidBrush ab = new SolidBrush(ClrGreen))
                g.FillRoundedRect(ab, new Rectangle(0, 6, 3, 16), 2);
            using (SolidBrush titleBr = new SolidBrush(Color.FromArgb(180, ClrGreen)))
            {
                StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center };
                g.DrawString("ÁREA DE SUPERFICIES SELECCIONADAS", FntSmall, titleBr,
                    new RectangleF(20, 0, rc.Width - MX, 28), sf);
            }

            using (Pen vertLine = new Pen(ClrBorder))
                g.DrawLine(vertLine, 204, 34, 204, rc.Height - 6);
        }
        /// <summary>
        /// Sums the area of every selected face in the model, ignoring any other selected object
        /// types. It shows the total with the same unit rule as FormatArea, or a hint when no face
        /// is selected. Errors are shown in the panel labels instead of being thrown.
        /// </summary>
        private void BtnCalcSel_Click(object sender, EventArgs e)
        {
            if (_model == null) return;
            try
            {
                SelectionMgr selMgr = _model.SelectionManager as SelectionMgr;
                // The mark argument −1 counts selections regardless of mark; the same value is
                // passed to the type and object queries below.
                int count = selMgr.GetSelectedObjectCount2(-1);
                double totalAreaM2 = 0.0;
                int    faceCount   = 0;

                // Selection indexes are 1-based, so the loop runs from 1 up to and including
                // count.
                for (int i = 1; i <= count; i++)
                {
                    int objType = selMgr.GetSelectedObjectType3(i, -1);
                    if (objType != (int)swSelectType_e.swSelFACES) continue;

                    object objRef = selMgr.GetSelectedObject6(i, -1);
                    IFace2 face   = objRef as IFace2;
                    if (face == null) continue;

                    // Face areas come back in square metres and are added together before any
                    // conversion, so the unit threshold applies to the total.
                    totalAreaM2 += face.GetArea();
                    faceCount++;
                }

                if (faceCount == 0)
                {
                    _lblSelAreaVal.Text      = "—";
                    _lblSelAreaInfo.Text     = "No hay caras seleccionadas · selecciona en SolidWorks";
                    _lblSelAreaInfo.ForeColor = ClrAmber;
                    return;
                }

                string valStr;
                string unitStr;
                {
                    string areaFmt = FormatArea(totalAreaM2);
                    string unit    = totalAreaM2 * 1e4 >= 100 ? "cm²" : "mm²";
                    valStr  = areaFmt;
                    unitStr = unit;
                }

                _lblSelAreaVal.Text       = valStr + " " + unitStr;
                _lblSelAreaVal.ForeColor  = ClrGreen;
                // Adds the plural endings only when more than one face was counted. For example, 1
                // gives "1 cara seleccionada" and 3 gives "3 caras seleccionadas".
                _lblSelAreaInfo.Text      = $"{faceCount} cara{(faceCount>1?"s":"")} seleccionada{(faceCount>1?"s":"")}";
                _lblSelAreaInfo.ForeColor = ClrTextSec;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "AnalisisPropiedades", "BtnCalcSel_Click");
                _lblSelAreaVal.Text       = "Error";
                _lblSelAreaInfo.Text      = ex.Message;
                _lblSelAreaInfo.ForeColor = ClrRed;
            }
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
