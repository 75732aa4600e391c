/*
 * Builds a dialog that drives a batch export from a running SolidWorks session and arranges its
 * controls into a compact layout. The constructor wires a cancellable, progress-reporting
 * BackgroundWorker, the list view events and the closing handler. Load then reads the SolidWorks
 * major version, builds the runtime controls and the source tabs, loads saved preferences and
 * applies the format matrix. It then selects the tab that matches the checked source radio button,
 * lays out the form and loads the document. ApplyCompactLayout stacks the list area above the
 * options area and a bottom progress bar, then places the option sections at fixed positions.
 * Boolean guard fields make the one-time setup steps safe to call repeatedly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        // ── Propiedades ──
        public SldWorks SwApp { get; set; }

        // ── BackgroundWorker y estado ──
        private BackgroundWorker _worker;
        private readonly object _resultsLock = new object();
        private readonly List<ExportReportRow> _lastRunReport = new List<ExportReportRow>();
        private string _lastReportDirectory = string.Empty;
        private int _totalItems, _processed, _okCount, _errorCount, _skipCount, _renamedCount, _overwriteCandidates;
        private bool _suppressItemEvents;
        private DateTime _runStartedAt;
        private DateTime _runEndedAt;
        /// <summary>
        /// -1 means no search position has been set yet.
        /// </summary>
        private int _searchCursor = -1;
        /// <summary>
        /// -1 together with SortOrder.None is the initial unsorted state of the list.
        /// </summary>
        private int _sortColumn = -1;
        private SortOrder _sortOrder = SortOrder.None;
        // ── Controles nuevos de busqueda y reporte ──
        private TextBox _txtBuscar;
        private Button _btnBuscarSiguiente;
        private Button _btnLimpiarBusqueda;
        private Button _btnExportarReporte;
        private Label _lblQueueMetrics;
        private string _primaryDocumentPathDuringExport = string.Empty;
        private Panel _panelAdvancedOptions;
        private ComboBox _cmbPdfSheetMode;
        private ComboBox _cmbExistingFilePolicy;
        private CheckBox _chkTryUnlockReadOnly;
        private CheckBox _chkCloseEachDocument;
        private CheckBox _chkEnableAdvancedRename;
        private TextBox _txtRenameTemplate;
        private CheckBox _chkGLB;
        private CheckBox _chkGLTF;
        private PdfDrawingSheetMode _pdfSheetMode = PdfDrawingSheetMode.AllSheetsSinglePdf;
        private ExistingFilePolicy _existingFilePolicy = ExistingFilePolicy.AskBeforeOverwrite;
        private bool _closeEachDocumentAfterExport = true;
        private bool _tryUnlockReadOnly;
        private bool _useAdvancedRenameTemplate;
        private string _advancedRenameTemplate = string.Empty;
        private bool _autoDeduplicateNames = true;
        /// <summary>
        /// Lock object that sits beside the overwrite confirmation flag.
        /// </summary>
        private bool _overwriteConfirmedForRun;
        private readonly object _overwritePromptLock = new object();
        private int _swMajorVersion;
        private Panel _panelSoloPlanos;
        private CheckBox _chkPlanoPdf;
        private CheckBox _chkPlanoEDrw;
        private CheckBox _chkPlanoJpg;
        private CheckBox _chkPlanoDwg;
        private CheckBox _chkPlanoDxf;
        private ToolTip _advancedToolTip;
        /// <summary>
        /// Comma-separated list of extensions, kept as one string, holding the default set of
        /// drawing-only formats.
        /// </summary>
        private string _drawingOnlyFormatsCsv = ".pdf,.e*,.jpg,.dwg,.dxf";
        private bool _planosFormatHandlersHooked;
        private const int MAX_EXPORT_RETRIES = 2;
        /// <summary>
        /// One-shot guard flags: each setup method that checks one returns early once its flag is
        /// set, and _compactLayoutInProgress blocks re-entry while controls are being moved.
        /// </summary>
        private bool _compactLayoutHandlersInstalled;
        private bool _compactLayoutInProgress;
        private bool _sourceTabVisualsApplied;
        private bool _sourcePanelChromeApplied;
        private bool _sourceTabsInitialized;
        /// <summary>
        /// Order of panelLeft children by their first-seen position, captured once by
        /// CompactPanelLeftContent so later passes keep the same reading order.
        /// </summary>
        private readonly Dictionary<Control, int> _panelLeftControlOrder = new Dictionary<Control, int>();

        // Indices de columnas del ListView
        private const int COL_FILENAME = 0;
        /// <summary>
        /// Column indices must match the order in which the ListView columns are created.
        /// </summary>
        private const int COL_CONFIG = 1;
        private const int COL_PARTNUM = 2;
        private const int COL_DESC = 3;
        private const int COL_SAVENAME = 4;
        private const int COL_SRCPATH = 5;
        private const int COL_SAVEPATH = 6;

        // ── Designer fields ──
        private System.ComponentModel.IContainer components = null;
        private Panel panelLeft, panelOrigenGroup, panelRutaGroup, panelNombreGroup, panelPropiedad;
        private TabControl tabOrigenSource;
        private RadioButton rdnModeloActual, rdnCarpeta, rdnDocsAbiertos;
        private Panel panelCarpetaOpciones;
        private TextBox txtCarpeta;
        private Button btnBrowseCarpeta;
        private CheckBox chkSubcarpetas;
        private Panel panelCarpetaTipo;
        private RadioButton rdnEnsamblajesYPiezasCarpeta, rdnSoloEnsamblajesCarpeta, rdnSoloPiezasCarpeta, rdnSoloDibujosCarpeta;
        private Panel panelComponentes;
        private RadioButton rdnTodo, rdnSoloPiezas, rdnSoloEnsamblajes, rdnSoloSuperior;
        private CheckBox chkIncluyePlanos;
        private Panel panelComponentesDA;
        private RadioButton rdnTodoDA, rdnSoloPiezasDA, rdnSoloEnsamblajesDA, rdnSoloPlanosDA;
        private CheckBox chkPDF, chkDXF, chkDWG, chkSTEP, chkIGES, chkSTL, chk3MF, chkEDrw, chkParasolid, chkAcis, chkJPEG, chkBMP, chk3DPDF;
        private Panel panelFormatosModelo;
        private RadioButton rdnMismaUbicacion, rdnRutaPersonalizada;
        private TextBox txtRutaSalida;
        private Button btnBrowseSalida;
        private RadioButton rdnNombreDoc, rdnNombreDocConfig, rdnNumeroPieza, rdnPersonalizado;
        private Label lblPropiedad;
        private TextBox txtPropiedad;
        private AlredexButton btnCargar, btnSelTodos, btnNinguno, btnAbrirUbi, btnIniciar, btnCancelar;
        private ListView lvExport;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Panel panelRight;
        private Panel panelToolbar;
        private Panel panelBottomProgress;
        private Panel panelStatusBar;

        /// <summary>
        /// SwApp is assigned before InitializeComponent, so it is already set when the form's own
        /// handlers later use it.
        /// </summary>
        public FormExportTool(SldWorks swApp)
        {
            SwApp = swApp;
            InitializeComponent();
            AlredexFormTheme.TryApplyWindowIcon(this);
            // AllPaintingInWmPaint with OptimizedDoubleBuffer makes the form paint into an
            // off-screen buffer during WM_PAINT only, which reduces flicker; UpdateStyles applies
            // the new styles.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            // Both flags must be true, otherwise CancelAsync and ReportProgress throw
            // InvalidOperationException.
            _worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            _worker.DoWork += Worker_DoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            // Item check and column click events are wired here rather than in the designer.
            lvExport.ItemChecked += LvExport_ItemChecked;
            lvExport.ColumnClick += LvExport_ColumnClick;
            FormClosing += FormExportTool_FormClosing;
        }

        private void FormExportTool_Load(object sender, EventArgs e)
        {
            // The version is read first so it is already stored when the later setup steps run.
            _swMajorVersion = ObtenerVersionMayorSolidWorks();
            InitializeRuntimeEnhancements();
            InitializeAdvancedOptionsPanel();
            // Source tabs are built before preferences load, so the restored radio state can be
            // mapped onto an existing tab.
            InitializeSourceTabs();

            // Any exception while loading preferences is swallowed, so the form still opens with
            // the values already in the controls.
            try
            {
                CargarPreferenciasExportTool();
            }
            catch
            {
            }

            AplicarMatrizFormatosPorVersion();

            if (tabOrigenSource != null)
            {
                // Folder selects tab 1, open documents selects tab 2, and anything else, including
                // the current model, selects tab 0.
                if (rdnCarpeta.Checked)
                    tabOrigenSource.SelectedIndex = 1;
                else if (rdnDocsAbiertos.Checked)
                    tabOrigenSource.SelectedIndex = 2;
                else
                    tabOrigenSource.SelectedIndex = 0;
            }

            // Reasserts the tab from the radios and enables only the panel of the active source.
            UpdateSourceTabState();
            ApplyCompactLayout();
            // The document is loaded last, after every control has been created and placed.
            CargarDocumento();
        }

        private void InstallCompactLayoutHandlers()
        {
            if (_compactLayoutHandlersInstalled) return;
            _compactLayoutHandlersInstalled = true;
        }

        /// <summary>
        /// Fills the client area from top to bottom: a 70 px top offset, then panelRight (toolbar,
        /// list, status bar), an 8 px gap, panelLeft (options), and a 42 px progress bar.
        /// </summary>
        private void ApplyCompactLayout()
        {
            // Setting control bounds below can raise layout events; this flag stops a nested call
            // from running the layout a second time.
            if (_compactLayoutInProgress) return;
            if (panelLeft == null || panelRight == null || panelToolbar == null || panelStatusBar == null || lvExport == null || panelBottomProgress == null) return;

            _compactLayoutInProgress = true;
            // Layout is suspended so each size change does not trigger its own layout pass; the
            // finally block resumes it.
            SuspendLayout();
            panelRight.SuspendLayout();
            panelLeft.SuspendLayout();
            try
            {
                const int topOffset = 70;
                const int gap = 8;
                const int bottomBarHeight = 42;

                // Example with client height 800: available = 800-70-8-42 = 680, rightHeight =
                // round(360.4) = 360, leftHeight = 320. At height 700: available = 580,
                // rightHeight = 307, leftHeight = 273, which is below 320, so leftHeight becomes
                // 320 and rightHeight becomes max(240, 260) = 260.
                int available = Math.Max(0, ClientSize.Height - topOffset - gap - bottomBarHeight);
                int rightHeight = Math.Max(240, (int)Math.Round(available * 0.53));
                int leftHeight = available - rightHeight;
                if (leftHeight < 320)
                {
                    leftHeight = 320;
                    rightHeight = Math.Max(240, available - leftHeight);
                }

                panelRight.Location = new Point(0, topOffset);
                panelRight.Size = new Size(ClientSize.Width, rightHeight);
                panelRight.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                // panelLeft starts below the list area plus the gap and runs down to the progress
                // bar, with a minimum of 320 px even if that pushes it past the bar.
                panelLeft.Location = new Point(0, topOffset + rightHeight + gap);
                panelLeft.Size = new Size(ClientSize.Width, Math.Max(320, ClientSize.Height - bottomBarHeight - panelLeft.Top));
                panelLeft.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                panelLeft.AutoScroll = false;

                panelBottomProgress.Location = new Point(0, ClientSize.Height - bottomBarHeight);
                panelBottomProgress.Size = new Size(ClientSize.Width, bottomBarHeight);
                panelBottomProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

                panelToolbar.Location = new Point(0, 0);
                panelToolbar.Size = new Size(panelRight.Width, 48);

                // The status bar sits on the bottom 48 px of panelRight but never above y = 52, so
                // it cannot cover the 48 px toolbar.
                panelStatusBar.Location = new Point(0, Math.Max(52, panelRight.Height - 48));
                panelStatusBar.Size = new Size(panelRight.Width, 48);
                panelStatusBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

                // The list fills the space between the toolbar and the status bar. With
                // rightHeight 360 the status bar top is 312, listTop is 49 and listHeight is
                // 312-49-1 = 262; the minimum is 120.
                int listTop = panelToolbar.Bottom + 1;
                int listHeight = Math.Max(120, panelStatusBar.Top - listTop - 1);
                lvExport.Location = new Point(0, listTop);
                lvExport.Size = new Size(panelRight.Width, listHeight);
                lvExport.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                LayoutPanelLeftSectionsFixed();
                // InitializeSourceTabs returns at once after it has succeeded, so calling it on
                // every layout pass only matters until the tab control has its three pages.
                InitializeSourceTabs();
                LayoutRuntimeStatusControls();

                panelRight.Invalidate(true);
                panelLeft.Invalidate(true);
                Invalidate(true);
            }
            finally
            {
                // ResumeLayout(false) skips an extra layout pass because every bound was set
                // explicitly; the flag is cleared in finally so an exception cannot leave it set.
                panelLeft.ResumeLayout(false);
                panelRight.ResumeLayout(false);
                ResumeLayout(false);
                _compactLayoutInProgress = false;
            }
        }

        /// <summary>
        /// Packs panelLeft's children in masonry style into 242 px wide columns, placing each
        /// control in whichever column is currently shortest.
        /// </summary>
        private void CompactPanelLeftContent()
        {
            if (panelLeft == null) return;

            // Order is captured only on the first call, from the original positions read top to
            // bottom and then left to right; controls added later have no entry and sort last
            // through int.MaxValue.
            if (_panelLeftControlOrder.Count == 0)
            {
                int order = 0;
                foreach (Control control in panelLeft.Controls.Cast<Control>()
                    .OrderBy(c => c.Location.Y)
                    .ThenBy(c => c.Location.X))
                {
                    if (!_panelLeftControlOrder.ContainsKey(control))
                        _panelLeftControlOrder[control] = order++;
                }
            }

            List<Control> ordered = panelLeft.Controls.Cast<Control>()
                .OrderBy(c => _panelLeftControlOrder.ContainsKey(c) ? _panelLeftControlOrder[c] : int.MaxValue)
                .ToList();

            // Example: client width 1000 gives usableWidth 980 and columnCount (980+14)/242 = 4.
            // The 228 px minimum still yields (228+14)/242 = 1 column.
            int usableWidth = Math.Max(228, panelLeft.ClientSize.Width - 20);
            int columnCount = Math.Max(1, (usableWidth + 14) / 242);
            int[] columnBottoms = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
                columnBottoms[i] = 8;

            // The strict less-than comparison means ties go to the lowest column index, so equal
            // columns fill from left to right.
            foreach (Control control in ordered)
            {
                int column = 0;
                int lowest = columnBottoms[0];
                for (int i = 1; i < columnCount; i++)
                {
                    if (columnBottoms[i] < lowest)
                    {
                        lowest = columnBottoms[i];
                        column = i;
                    }
                }

                // Column 2 lands at x = 10 + 2*242 = 494; the column bottom then advances by the
                // control height plus a 6 px gap.
                int x = 10 + column * 242;
                int y = columnBottoms[column];
                control.Location = new Point(x, y);
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                columnBottoms[column] = y + control.Height + 6;
            }

            panelLeft.AutoScroll = false;
        }

        /// <summary>
        /// Moves the three source option panels into tabs 0, 1 and 2 and sizes them to fit. The
        /// done flag is set only after the work completes, so a call made before the tab control
        /// has three pages is retried on a later call.
        /// </summary>
        private void InitializeSourceTabs()
        {
            if (_sourceTabsInitialized || tabOrigenSource == null || tabOrigenSource.TabPages.Count < 3) return;

            TabPage tabModelo = tabOrigenSource.TabPages[0];
            TabPage tabCarpeta = tabOrigenSource.TabPages[1];
            TabPage tabDocsAbiertos = tabOrigenSource.TabPages[2];

            // Visual styling is applied before the panels are moved into the tabs.
            ApplySourceTabVisuals();

            tabModelo.BackColor = Color.FromArgb(16, 18, 28);
            tabCarpeta.BackColor = Color.FromArgb(16, 18, 28);
            tabDocsAbiertos.BackColor = Color.FromArgb(16, 18, 28);

            if (panelComponentes != null)
            {
                // Controls.Add reparents the panel, removing it from its previous container.
                tabModelo.Controls.Add(panelComponentes);
                panelComponentes.Visible = true;
                panelComponentes.Location = new Point(10, 12);
                panelComponentes.Size = new Size(432, 166);
                panelComponentes.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }

            if (panelCarpetaOpciones != null)
            {
                tabCarpeta.Controls.Add(panelCarpetaOpciones);
                panelCarpetaOpciones.Visible = true;
                panelCarpetaOpciones.Location = new Point(10, 12);
                panelCarpetaOpciones.Size = new Size(432, 138);
                panelCarpetaOpciones.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                // Inner widths are trimmed to fit the 432 px wide panel, with the browse button
                // placed right after the 394 px text box.
                if (txtCarpeta != null) txtCarpeta.Width = 394;
                if (btnBrowseCarpeta != null) btnBrowseCarpeta.Left = 400;
                if (chkSubcarpetas != null) chkSubcarpetas.Width = 430;
                if (panelCarpetaTipo != null) panelCarpetaTipo.Width = 430;
            }

            if (panelComponentesDA != null)
            {
                tabDocsAbiertos.Controls.Add(panelComponentesDA);
                panelComponentesDA.Visible = true;
                panelComponentesDA.Location = new Point(10, 12);
                panelComponentesDA.Size = new Size(432, 90);
                panelComponentesDA.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }

            ApplySourcePanelChrome();
            _sourceTabsInitialized = true;
            // Runs after the flag is set so the enabled panel matches the checked source radio.
            UpdateSourceTabState();
        }

        /// <summary>
        /// OwnerDrawFixed is required for DrawItem to fire. The flag prevents the handler from
        /// being subscribed twice, which would paint every tab twice.
        /// </summary>
        private void ApplySourceTabVisuals()
        {
            if (_sourceTabVisualsApplied || tabOrigenSource == null) return;
            _sourceTabVisualsApplied = true;

            tabOrigenSource.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabOrigenSource.SizeMode = TabSizeMode.Fixed;
            tabOrigenSource.ItemSize = new Size(148, 30);
            tabOrigenSource.Padding = new Point(10, 4);
            tabOrigenSource.Appearance = TabAppearance.Normal;
            tabOrigenSource.DrawItem += TabOrigenSource_DrawItem;
        }

        private void ApplySourcePanelChrome()
        {
            if (_sourcePanelChromeApplied) return;
            _sourcePanelChromeApplied = true;

            // The shared flag checked above ensures each panel gets only one Paint handler even if
            // this method is called again.
            StyleSourceContentPanel(panelComponentes);
            StyleSourceContentPanel(panelCarpetaOpciones);
            StyleSourceContentPanel(panelComponentesDA);
        }

        private void StyleSourceContentPanel(Panel panel)
        {
            if (panel == null) return;

            panel.BackColor = Color.FromArgb(18, 20, 32);
            panel.Padding = new Padding(10, 8, 10, 8);

            // The folder options panel gets the colors and padding but no border-drawing handler.
            if (panel == panelCarpetaOpciones) return;

            panel.Paint += (s, pe) =>
            {
                Rectangle border = ((Panel)s).ClientRectangle;
                // DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps the
                // right and bottom edges inside the client area.
                border.Width -= 1;
                border.Height -= 1;
                pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Color.FromArgb(40, 44, 68)))
                {
                    pe.Graphics.DrawRectangle(pen, border);
                }
            };
        }

        /// <summary>
        /// Paints each source tab as a rounded box with a border and centered bold text; the
        /// selected tab uses brighter colors and an accent underline.
        /// </summary>
        private void TabOrigenSource_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (tabOrigenSource == null || e.Index < 0 || e.Index >= tabOrigenSource.TabPages.Count) return;

            e.DrawBackground();

            bool selected = e.Index == tabOrigenSource.SelectedIndex;
            Rectangle bounds = e.Bounds;
            // Insetting by 4 and 3 px leaves a margin between neighboring tabs; a 148x30 item
            // becomes about 140x24.
            bounds.Inflate(-4, -3);

            Color fillColor = selected ? Color.FromArgb(22, 24, 38) : Color.FromArgb(14, 16, 24);
            Color borderColor = selected ? Color.FromArgb(0, 210, 215) : Color.FromArgb(40, 44, 68);
            Color textColor = selected ? Color.FromArgb(228, 230, 244) : Color.FromArgb(110, 115, 155);

            using (GraphicsPath path = CreateRoundedRectPath(bounds, 8))
            using (SolidBrush fill = new SolidBrush(fillColor))
            using (Pen border = new Pen(borderColor))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }

            if (selected)
            {
                // The underline is 2 px tall at the bottom of the box, inset 10 px on each side,
                // and at least 40 px wide.
                Rectangle underline = new Rectangle(bounds.X + 10, bounds.Bottom - 3, Math.Max(40, bounds.Width - 20), 2);
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(0, 210, 215)))
                {
                    e.Graphics.FillRectangle(accent, underline);
                }
            }

            // The font and brushes are created for each paint and disposed by the using blocks.
            using (Font font = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(textColor))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                e.Graphics.DrawString(tabOrigenSource.TabPages[e.Index].Text, font, textBrush, bounds, format);
            }
        }

        /// <summary>
        /// The corner diameter is twice the radius, clamped to the range from 2 to the smaller side
        /// of the rectangle. With radius 8 and a 140x24 box it is 16; with a 10 px tall box it
        /// becomes 10.
        /// </summary>
        private GraphicsPath CreateRoundedRectPath(Rectangle rect, int radius)
        {
            int diameter = Math.Max(2, radius * 2);
            diameter = Math.Min(diameter, Math.Max(2, Math.Min(rect.Width, rect.Height)));

            GraphicsPath path = new GraphicsPath();
            // The arcs are added clockwise starting at the top-left corner (180°), and CloseFigure
            // joins the last arc back to the first.
            path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Keeps the selected tab and the enabled panel in step with the source radio buttons.
        /// </summary>
        private void UpdateSourceTabState()
        {
            if (tabOrigenSource == null || tabOrigenSource.TabPages.Count < 3) return;

            // If neither of the first two radios is checked, index 2 (open documents) is chosen.
            int index = rdnModeloActual.Checked ? 0 : rdnCarpeta.Checked ? 1 : 2;
            // SelectedIndex is written only when it differs, which avoids raising a tab change
            // event that changes nothing.
            if (tabOrigenSource.SelectedIndex != index)
                tabOrigenSource.SelectedIndex = index;

            // Only the panel of the active source is enabled, so the options of the other sources
            // cannot be edited.
            if (panelComponentes != null) panelComponentes.Enabled = index == 0;
            if (panelCarpetaOpciones != null) panelCarpetaOpciones.Enabled = index == 1;
            if (panelComponentesDA != null) panelComponentesDA.Enabled = index == 2;
        }

        /// <summary>
        /// Places the option sections in four fixed columns at x = 12, 494, 736 and 960. It returns
        /// without changes if any required panel is null.
        /// </summary>
        private void LayoutPanelLeftSectionsFixed()
        {
            if (panelLeft == null || tabOrigenSource == null || panelRutaGroup == null || panelNombreGroup == null || _panelAdvancedOptions == null || _panelSoloPlanos == null) return;

            // Cabeceras de seccion (paneles de 20 px de alto)
            List<Panel> headers = panelLeft.Controls.OfType<Panel>().Where(p => p.Height == 20).ToList();
            // Headers are mapped by their position in the Controls collection, so adding or
            // reordering a 20 px high panel changes which section each header labels.
            if (headers.Count < 5) return;

            Panel sourceHeader = headers[0];
            Panel unusedHeader = headers.Count > 1 ? headers[1] : null;
            Panel formatsHeader = headers.Count > 2 ? headers[2] : null;
            Panel outputPathHeader = headers.Count > 3 ? headers[3] : null;
            Panel namingHeader = headers.Count > 4 ? headers[4] : null;
            Panel advancedHeader = headers.Count > 5 ? headers[5] : null;

            sourceHeader.Location = new Point(12, 8);
            sourceHeader.Size = new Size(470, 20);
            tabOrigenSource.Location = new Point(12, 32);
            tabOrigenSource.Size = new Size(470, 196);
            tabOrigenSource.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // The second header is hidden and no section is placed under it.
            if (unusedHeader != null) unusedHeader.Visible = false;

            if (formatsHeader != null)
            {
                formatsHeader.Visible = true;
                formatsHeader.Location = new Point(494, 8);
                formatsHeader.Size = new Size(218, 20);
            }

            if (panelFormatosModelo != null)
            {
                panelFormatosModelo.Location = new Point(494, 32);
                panelFormatosModelo.Size = new Size(218, 126);
                panelFormatosModelo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }

            // Placed below the formats panel: 32 + 126 = 158, plus a 6 px gap, gives 164.
            _panelSoloPlanos.Location = new Point(494, 164);
            _panelSoloPlanos.Size = new Size(218, 74);
            _panelSoloPlanos.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            if (outputPathHeader != null)
            {
                outputPathHeader.Location = new Point(736, 8);
                outputPathHeader.Size = new Size(218, 20);
            }

            panelRutaGroup.Location = new Point(736, 32);
            panelRutaGroup.Size = new Size(218, 62);
            panelRutaGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            if (namingHeader != null)
            {
                // The naming header starts 16 px below the route group, which ends at 32 + 62 =
                // 94; its group follows at 134.
                namingHeader.Location = new Point(736, 110);
                namingHeader.Size = new Size(218, 20);
            }

            panelNombreGroup.Location = new Point(736, 134);
            panelNombreGroup.Size = new Size(218, 90);
            panelNombreGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            if (advancedHeader != null)
            {
                advancedHeader.Location = new Point(960, 8);
                advancedHeader.Size = new Size(218, 20);
            }

            _panelAdvancedOptions.Location = new Point(960, 32);
            _panelAdvancedOptions.Size = new Size(218, 248);
            _panelAdvancedOptions.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        }

        /// <summary>
        /// Returns the number before the first dot of SwApp.RevisionNumber(). It returns 0 when
        /// there is no application, the revision is blank or not numeric, or the call throws.
        /// </summary>
        private int ObtenerVersionMayorSolidWorks()
        {
            if (SwApp == null) return 0;

            try
            {
                string revision = SwApp.RevisionNumber();
                if (!string.IsNullOrWhiteSpace(revision))
                {
                    string major = revision.Split('.').FirstOrDefault();
                    int version;
                    if (int.TryParse(major, out version)) return version;
                }
            }
            catch
            {
            }

            return 0;
        }
    }
}
