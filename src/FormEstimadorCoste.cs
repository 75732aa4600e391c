/*
 * Sets up a cost-estimator window over whichever SolidWorks part or assembly is active when the
 * form is constructed. The constructor checks the document type, works out its path-based names
 * and configuration list, and creates the estimating engine. It then builds the docked layout
 * through BuildUi and applies the stored estimator settings. Once the window is shown, a queued
 * call runs the startup layout and analysis. Grid columns are addressed by the COL_ index
 * constants, which follow the order BuildGrid adds them. Settings are written back when the form
 * closes and whenever the grouping toggle changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public sealed partial class FormEstimadorCoste : Form
    {
        /// <summary>
        /// Three values whose names match the three settings sections (_sectionQuote,
        /// _sectionGeneral, _sectionRates) and their show buttons; _settingsPaneMode holds the
        /// current value.
        /// </summary>
        private enum SettingsPaneMode
        {
            Quote,
            General,
            Rates
        }

        /// <summary>
        /// Fixed pixel heights for the bands docked at the top. Header, toolbar, summary,
        /// commercial and tier bands together take 72+64+60+46+52 = 294 pixels above the split
        /// container.
        /// </summary>
        private const int HeaderHeight = 72;
        private const int ToolbarHeight = 64;
        private const int SummaryHeight = 60;
        private const int CommercialSummaryHeight = 46;
        private const int TierSummaryHeight = 52;
        private const int FooterHeight = 44;
        private const int SummaryGap = 10;
        /// <summary>
        /// Left and right minimums add up to 760+372 = 1132 pixels, or 1138 with the 6-pixel
        /// splitter, which fits inside the 1200-pixel minimum form width set in BuildUi.
        /// </summary>
        private const int DesiredLeftPanelMin = 760;
        private const int DesiredRightPanelMin = 372;
        private const int GeneralSectionHeight = 458;
        private const int RatesSectionBaseHeight = 320;
        private const int SettingsSectionGap = 12;
        private const int SettingsTopPadding = 8;
        private const int SettingsBottomPadding = 12;

        /// <summary>
        /// Zero-based column indices that must match the order of the AddTextColumn calls in
        /// BuildGrid (22 columns, 0 to 21). Adding, removing or reordering a column there means
        /// updating every constant after it.
        /// </summary>
        private const int COL_ITEM = 0;
        private const int COL_FILE = 1;
        private const int COL_PART = 2;
        private const int COL_DESC = 3;
        private const int COL_QTY = 4;
        private const int COL_MAT = 5;
        private const int COL_THICK = 6;
        private const int COL_TYPE = 7;
        private const int COL_PROCESS = 8;
        private const int COL_WEIGHT = 9;
        private const int COL_FLAT = 10;
        private const int COL_AREA = 11;
        private const int COL_BASIS = 12;
        private const int COL_MAT_COST = 13;
        private const int COL_PROC_COST = 14;
        private const int COL_SETUP = 15;
        private const int COL_INDIRECT = 16;
        private const int COL_MARKUP = 17;
        private const int COL_UNIT = 18;
        private const int COL_TOTAL = 19;
        private const int COL_CFG = 20;
        private const int COL_PATH = 21;

        /// <summary>
        /// Captured once in the constructor. The form keeps working on the document that was active
        /// at that moment, even if the user later switches documents in SolidWorks.
        /// </summary>
        private readonly SldWorks _swApp;
        private readonly ModelDoc2 _model;
        private readonly bool _isAssembly;
        private readonly bool _isPart;
        private readonly string _docName;
        private readonly string _sourceDocPath;
        /// <summary>
        /// File name with extension when the document has a path, otherwise the model title, for
        /// example "Bracket.SLDPRT" for a saved part named Bracket.
        /// </summary>
        private readonly string _sourceDocActivationName;
        /// <summary>
        /// Filled once by GetVisibleConfigurationNames; _cbConfig receives the names in this same
        /// order, so a combo index maps straight back into this array.
        /// </summary>
        private readonly string[] _configNames;
        private readonly CostEstimatorEngine _engine;

        private Panel _headerPanel;
        private Panel _toolbarPanel;
        private Panel _summaryPanel;
        private Panel _commercialPanel;
        private Panel _tierPanel;
        private SplitContainer _splitMain;
        private Panel _resultsHost;
        private Panel _footerPanel;
        private Panel _settingsScroll;
        private Panel _settingsContent;
        private Panel _settingsModePanel;
        private Panel _sectionQuote;
        private Panel _sectionGeneral;
        private Panel _sectionRates;
        private TableLayoutPanel _tableQuote;
        private Panel _generalActionsPanel;
        private Panel _ratesActionsPanel;
        private TableLayoutPanel _tableGeneral;
        private DataGridView _grid;
        private DataGridView _ratesGrid;
        private ContextMenuStrip _gridMenu;

        // toolbar
        private Label _lblLot;
        private Label _lblConfig;
        private ComboBox _cbConfig;
        private TextBox _txtSearch;
        private Button _btnAnalyze;
        private Label _lblStatus;
        private AlredexToggleChip _tglIncludeSubassemblies;
        private AlredexToggleChip _tglOmitSuppressed;
        private AlredexToggleChip _tglOmitVirtual;
        private AlredexToggleChip _tglPreferArea;
        private AlredexToggleChip _tglGroupRepeated;
        private AlredexToggleChip _tglOpenExported;
        private AlredexToggleChip _tglOpenFolder;

        // footer
        private Button _btnExcel;
        private Button _btnPdf;
        private Button _btnHtml;
        private Button _btnCsv;
        private Button _btnClose;

        // settings
        private Button _btnSaveSettings;
        private Button _btnRestoreDefaults;
        private Button _btnRateAdd;
        private Button _btnRateRemove;
        private Button _btnRateImport;
        private Button _btnShowQuote;
        private Button _btnShowGeneral;
        private Button _btnShowRates;
        private ToolStripMenuItem _miManualPrice;
        private ToolStripMenuItem _miClearManualPrice;
        private ToolStripMenuItem _miLineDiscount;
        private ToolStripMenuItem _miClearLineDiscount;

        // commercial summary (below analysis cards)
        private Label _lblCommercialPrimary;
        private Label _lblCommercialSecondary;
        private ComboBox _txtQuoteCustomer;
        private Panel _customerHost;
        private Button _btnEditCustomer;
        private Button _btnQuoteHistory;
        private Button _btnQuoteScenarios;
        private ContextMenuStrip _quoteToolsMenu;
        private TextBox _txtQuoteNumber;
        private TextBox _txtQuoteProject;
        private TextBox _txtQuoteRevision;
        private ComboBox _cbQuoteStatus;
        private DateTimePicker _dtQuoteIssue;
        private DateTimePicker _dtQuoteValidUntil;
        private NumericUpDown _numQuoteDiscountPercent;
        private NumericUpDown _numQuoteTaxPercent;
        private TextBox _txtQuoteDeliveryLeadTime;
        private TextBox _txtQuotePaymentTerms;
        private TextBox _txtQuoteQuantityBreaks;
        private TextBox _txtQuoteNotes;
        private TextBox _txtQuoteTerms;
        private Label _lblQuoteNotesCaption;
        private Label _lblQuoteTermsCaption;
        private CheckBox _chkQuoteAutoNumber;
        private Button _btnGenerateQuoteNumber;
        private Panel _quoteNumberHost;

        // rates controls
        private TextBox _txtCurrency;
        private NumericUpDown _numDefaultMaterialKg;
        private NumericUpDown _numDefaultSheetM2;
        private NumericUpDown _numDefaultFinishM2;
        private NumericUpDown _numCutPerMeter;
        private NumericUpDown _numBendCost;
        private NumericUpDown _numLotQuantity;
        private NumericUpDown _numSolidProcessKg;
        private NumericUpDown _numSetupLot;
        private NumericUpDown _numIndirectPercent;
        private NumericUpDown _numMarkupPercent;
        private NumericUpDown _numMinimumLeafCost;

        /// <summary>
        /// Form-wide state shared between the analysis, the search filter and grid selection
        /// handling; _viewRows is separate from _currentResult and receives rows for display.
        /// </summary>
        private bool _computing;
        private bool _hasAnalyzed;
        private bool _suspendSelectionSync;
        private CostEstimatorResult _currentResult;
        private CostEstimatorSnapshot _lastSnapshot;

        private readonly List<SummaryCard> _summaryCards = new List<SummaryCard>();
        private readonly List<QuantityTierCard> _tierCards = new List<QuantityTierCard>();
        private readonly List<CostEstimatorRow> _viewRows = new List<CostEstimatorRow>();

        private bool _searchPlaceholderActive = true;
        private SettingsPaneMode _settingsPaneMode;
        private string _lastAnalyzedConfig = "";

        /// <summary>
        /// Requires a non-null application with an active part or assembly; any other case throws
        /// before a control is created.
        /// </summary>
        public FormEstimadorCoste(SldWorks swApp)
        {
            if (swApp == null) throw new ArgumentNullException("swApp");
            _swApp = swApp;
            // The "as" cast yields null when nothing is open or the active document is not a
            // ModelDoc2, and the next line turns that into an exception.
            _model = _swApp.ActiveDoc as ModelDoc2;
            if (_model == null) throw new InvalidOperationException("No hay ningun documento activo.");

            // ModelDoc2.GetType is the SolidWorks call returning the document type code, not
            // object.GetType. Drawings and other types match neither flag and are rejected just
            // below.
            int rawDocType = _model.GetType();
            _isAssembly = rawDocType == (int)swDocumentTypes_e.swDocASSEMBLY;
            _isPart = rawDocType == (int)swDocumentTypes_e.swDocPART;
            if (!_isAssembly && !_isPart) throw new InvalidOperationException("Estimador de Coste solo esta disponible para Piezas (.SLDPRT) y Ensamblajes (.SLDASM).");

            // A document that has never been saved can have a blank path, so both names fall back
            // to the title. For "Bracket.SLDPRT" the activation name keeps the extension and
            // _docName becomes "Bracket".
            _sourceDocPath = SafeModelPath(_model);
            _sourceDocActivationName = !string.IsNullOrWhiteSpace(_sourceDocPath)
                ? System.IO.Path.GetFileName(_sourceDocPath)
                : SafeModelTitle(_model);
            _docName = !string.IsNullOrWhiteSpace(_sourceDocPath) ? System.IO.Path.GetFileNameWithoutExtension(_sourceDocPath) : SafeModelTitle(_model);

            _configNames = GetVisibleConfigurationNames(_model);
            _engine = new CostEstimatorEngine(_swApp);

            // The order matters here. EnableRedrawOptimizations and ApplySettingsToUi both reach
            // controls that BuildUi creates. Settings fall back to a fresh CostEstimatorSettings
            // when the stored section is null.
            BuildUi();
            EnableRedrawOptimizations();
            AlredexFormTheme.TryApplyWindowIcon(this);
            ApplySettingsToUi(AlredexSettings.Current.CostEstimator ?? new CostEstimatorSettings());
            string activeCfg = GetActiveConfigurationName(_model);
            // The active configuration is matched case-insensitively. If it is not in the visible
            // list, FindIndex returns -1 and the first entry is selected instead. The Items.Count
            // check avoids setting index 0 on an empty combo, which would throw.
            int activeIdx = Array.FindIndex(_configNames, c => string.Equals(c, activeCfg, System.StringComparison.OrdinalIgnoreCase));
            if (_cbConfig.Items.Count > 0) _cbConfig.SelectedIndex = activeIdx >= 0 ? activeIdx : 0;
            // BeginInvoke queues the startup work behind the Shown event, so the window is already
            // on screen and sized before layout and the first analysis run.
            Shown += (s, e) => BeginInvoke(new Action(ApplyStartupLayoutAndAnalyze));
            Resize += (s, e) => Relayout();
            FormClosing += (s, e) => SaveSettingsFromUi(false);
        }

        /// <summary>
        /// WS_EX_COMPOSITED makes Windows paint the form and all its children bottom-to-top with
        /// double buffering, which cuts flicker when many nested panels repaint during a resize.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }

        /// <summary>
        /// Creates and docks the main panels, then calls each Build* helper to fill them, and lays
        /// everything out once at the end. The form is sizable and has no minimize button; its
        /// starting client size of 1320x874 sits above the 1200x850 minimum.
        /// </summary>
        private void BuildUi()
        {
            Text = "Estimador de Coste";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = ClrBg;
            ForeColor = ClrTextPrim;
            Font = FntNormal;
            ClientSize = new Size(1320, 874);
            MinimumSize = new Size(1200, 850);
            AutoScaleMode = AutoScaleMode.Dpi;

            _headerPanel = new Panel { Dock = DockStyle.Top, Height = HeaderHeight, BackColor = ClrHeader };
            _headerPanel.Paint += (s, e) =>
            {
                // The title is rebuilt on every paint from _isAssembly and _docName, so no stored
                // text has to be kept in sync.
                string title = _isAssembly ? "Estimador de Coste | Ensamblaje | " + _docName : "Estimador de Coste | Pieza | " + _docName;
                AlredexFormTheme.PaintHeader(e.Graphics, _headerPanel.ClientRectangle, title);
            };

            _toolbarPanel = new Panel { Dock = DockStyle.Top, Height = ToolbarHeight, BackColor = ClrPanel };
            _toolbarPanel.Paint += PaintSectionPanel;

            _summaryPanel = new Panel { Dock = DockStyle.Top, Height = SummaryHeight, BackColor = ClrBg };

            _commercialPanel = new Panel { Dock = DockStyle.Top, Height = CommercialSummaryHeight, BackColor = ClrPanel };
            _commercialPanel.Paint += PaintSectionPanel;

            _tierPanel = new Panel { Dock = DockStyle.Top, Height = TierSummaryHeight, BackColor = ClrBg };

            // FixedPanel.Panel2 keeps the settings side at a constant width when the form resizes,
            // so the results grid on Panel1 absorbs every width change.
            _splitMain = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterWidth = 6, BackColor = ClrBorder };
            _resultsHost = new Panel { Dock = DockStyle.Fill, BackColor = ClrBg, Padding = new Padding(14, 0, 14, 14) };
            _splitMain.Panel1.BackColor = ClrBg;
            _splitMain.Panel1.Controls.Add(_resultsHost);

            _footerPanel = new Panel { Dock = DockStyle.Bottom, Height = FooterHeight, BackColor = ClrBg };

            _grid = BuildGrid();
            _grid.Dock = DockStyle.Fill;
            BuildGridMenu();
            // The grid is added before the footer. Docking works in reverse order, so the
            // bottom-docked footer claims its 44 pixels first and the fill-docked grid takes what
            // remains.
            _resultsHost.Controls.Add(_grid);
            _resultsHost.Controls.Add(_footerPanel);

            // _settingsContent is placed at an explicit location (10 left, 8 top) and is not
            // docked, so its size has to be set by the layout code rather than by the container.
            _settingsScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = ClrBg, Padding = new Padding(0) };
            _settingsContent = new Panel { Location = new Point(10, SettingsTopPadding), BackColor = ClrBg, Margin = new Padding(0) };
            _settingsScroll.Controls.Add(_settingsContent);
            _splitMain.Panel2.BackColor = ClrBg;
            _splitMain.Panel2.Controls.Add(_settingsScroll);

            // Docking is resolved in reverse order of addition. _headerPanel, added last, ends up
            // at the very top, followed downward by the toolbar, summary, commercial and tier
            // bands. _splitMain, added first, fills what is left; changing this sequence reorders
            // the bands.
            Controls.Add(_splitMain);
            Controls.Add(_tierPanel);
            Controls.Add(_commercialPanel);
            Controls.Add(_summaryPanel);
            Controls.Add(_toolbarPanel);
            Controls.Add(_headerPanel);

            BuildCommercialDataStore();
            BuildToolbar();
            BuildSummaryCards();
            BuildCommercialSummaryPanel();
            BuildTierSummaryPanel();
            BuildFooter();
            BuildSettingsPanel();
            // Relayout runs only after every helper has created its controls, because it positions
            // all of them.
            Relayout();
        }

        /// <summary>
        /// Double buffering is turned on for the form, then forced on each large child panel and
        /// both grids, so that resizing does not flicker.
        /// </summary>
        private void EnableRedrawOptimizations()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            TryEnableControlDoubleBuffer(_splitMain);
            TryEnableControlDoubleBuffer(_resultsHost);
            TryEnableControlDoubleBuffer(_toolbarPanel);
            TryEnableControlDoubleBuffer(_summaryPanel);
            TryEnableControlDoubleBuffer(_commercialPanel);
            TryEnableControlDoubleBuffer(_tierPanel);
            TryEnableControlDoubleBuffer(_settingsScroll);
            TryEnableControlDoubleBuffer(_settingsContent);
            TryEnableControlDoubleBuffer(_grid);
            TryEnableControlDoubleBuffer(_ratesGrid);
        }

        /// <summary>
        /// DoubleBuffered is a protected property on Control, so it is set through reflection with
        /// the NonPublic and Instance flags. A null control, a missing property or any exception
        /// simply leaves that control unbuffered.
        /// </summary>
        private static void TryEnableControlDoubleBuffer(Control ctrl)
        {
            if (ctrl == null) return;
            try
            {
                var prop = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (prop == null) return;
                prop.SetValue(ctrl, true, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a read-only results grid that selects one full row at a time. Users cannot add,
        /// delete, resize or sort rows, so rows stay in the order the code fills them, and column
        /// positions stay fixed for the COL_ constants.
        /// </summary>
        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                BackgroundColor = ClrCardAlt,
                GridColor = ClrBorder,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ScrollBars = ScrollBars.Both,
                Font = FntSmall,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeight = 36,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText
            };
            grid.RowTemplate.Height = 28;

            // Normal and alternating rows share one selection colour, so a selected row looks the
            // same whichever stripe it falls on.
            Color selectionBack = Color.FromArgb(28, 32, 52);
            grid.ColumnHeadersDefaultCellStyle.BackColor = ClrCard;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ClrTextSec;
            grid.ColumnHeadersDefaultCellStyle.Font = FntSmallBold;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.BackColor = ClrCardAlt;
            grid.DefaultCellStyle.ForeColor = ClrTextPrim;
            grid.DefaultCellStyle.SelectionBackColor = selectionBack;
            grid.DefaultCellStyle.SelectionForeColor = ClrTextPrim;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 20, 32);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = ClrTextPrim;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = selectionBack;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = ClrTextPrim;

            // The column order below defines the COL_ indices: "#" is COL_ITEM (0) and "Ruta" is
            // COL_PATH (21).
            AddTextColumn(grid, "#", 58, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Archivo", 190, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Nro pieza", 130, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Descripcion", 190, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Cant.", 54, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Material", 120, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Espesor (mm)", 92, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Tipo", 110, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Proceso", 120, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Peso (kg)", 84, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Plano", 126, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Area m2", 82, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Base material", 96, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Costo material", 108, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Costo proceso", 108, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Setup", 82, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Indirectos", 90, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Margen", 88, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Unitario", 96, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Total", 96, DataGridViewContentAlignment.MiddleRight);
            AddTextColumn(grid, "Config", 110, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Ruta", 240, DataGridViewContentAlignment.MiddleLeft);

            // Selection, custom cell painting and mouse-down handlers are attached here, so every
            // grid built by this method carries them.
            grid.SelectionChanged += Grid_SelectionChanged;
            grid.CellPainting += Grid_CellPainting;
            grid.CellMouseDown += Grid_CellMouseDown;
            return grid;
        }

        /// <summary>
        /// Every column is read-only and NotSortable. Clicking a header therefore never reorders
        /// rows away from the positions the code relies on.
        /// </summary>
        private static void AddTextColumn(DataGridView grid, string header, int width, DataGridViewContentAlignment alignment)
        {
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = width
            };
            // Alignment is set per column: numbers align right, short codes and quantities centre,
            // text aligns left.
            column.DefaultCellStyle.Alignment = alignment;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Builds the row context menu: set or clear a manual price, then a separator, then set or
        /// clear a line discount. Each item acts on the currently selected row through its own
        /// method.
        /// </summary>
        private void BuildGridMenu()
        {
            _gridMenu = new ContextMenuStrip { ShowImageMargin = false, Font = FntSmall };

            _miManualPrice = new ToolStripMenuItem("Precio manual / comprada...");
            _miManualPrice.Click += (s, e) => EditManualPricingForSelectedRow();
            _miClearManualPrice = new ToolStripMenuItem("Quitar precio manual");
            _miClearManualPrice.Click += (s, e) => ClearManualPricingForSelectedRow();
            _miLineDiscount = new ToolStripMenuItem("Descuento por linea...");
            _miLineDiscount.Click += (s, e) => EditLineDiscountForSelectedRow();
            _miClearLineDiscount = new ToolStripMenuItem("Quitar descuento por linea");
            _miClearLineDiscount.Click += (s, e) => ClearLineDiscountForSelectedRow();

            _gridMenu.Items.Add(_miManualPrice);
            _gridMenu.Items.Add(_miClearManualPrice);
            _gridMenu.Items.Add(new ToolStripSeparator());
            _gridMenu.Items.Add(_miLineDiscount);
            _gridMenu.Items.Add(_miClearLineDiscount);
        }

        /// <summary>
        /// Fills the toolbar with the lot quantity, the configuration selector, the Actualizar
        /// button, search, the option toggles and a status line. Lot quantity is created here even
        /// though its field is declared among the rate controls.
        /// </summary>
        private void BuildToolbar()
        {
            _lblLot = MakeLabel("Lote:", 16, 16);
            _toolbarPanel.Controls.Add(_lblLot);
            // MakeNumeric receives 1, 1000000, 1 and 0 for the lot quantity.
            _numLotQuantity = MakeNumeric(1m, 1000000m, 1m, 0);
            _toolbarPanel.Controls.Add(_numLotQuantity);

            _lblConfig = MakeLabel("Configuracion:", 16, 16);
            _toolbarPanel.Controls.Add(_lblConfig);
            _cbConfig = MakeCombo();
            // Configuration names go in the same order as _configNames, which the constructor
            // relies on when it picks the active configuration by index.
            foreach (string name in _configNames) _cbConfig.Items.Add(name);
            _toolbarPanel.Controls.Add(_cbConfig);

            _btnAnalyze = MakeButton("Actualizar", 122, 30, ClrCard, ClrCyan);
            // Analysis is re-run only from this button or the startup call, so changes to the lot,
            // configuration or rates take effect after Actualizar is pressed, as the status text
            // says.
            _btnAnalyze.Click += (s, e) => RunAnalysis();
            _toolbarPanel.Controls.Add(_btnAnalyze);

            _txtSearch = MakeSearchBox();
            // Enter, Leave and TextChanged are all wired so the search box can manage its
            // placeholder state and re-filter the grid.
            _txtSearch.Enter += SearchBox_Enter;
            _txtSearch.Leave += SearchBox_Leave;
            _txtSearch.TextChanged += SearchBox_TextChanged;
            _toolbarPanel.Controls.Add(_txtSearch);

            // All five option toggles are created with true passed as their second argument.
            _tglIncludeSubassemblies = MakeToggle("Subensamblajes", true, ClrViolet);
            _tglOmitSuppressed = MakeToggle("Omitir suprimidos", true, ClrAmber);
            _tglOmitVirtual = MakeToggle("Omitir virtuales", true, ClrOrange);
            _tglPreferArea = MakeToggle("Chapa por m2", true, ClrGreen);
            _tglGroupRepeated = MakeToggle("Agrupar repetidos", true, ClrBlue);
            // Among the toggles created here, only grouping reacts at once. It saves settings and
            // reapplies the search filter without re-running the analysis. The IsDisposed check
            // stops the handler from touching controls if the event fires while the form is being
            // torn down.
            _tglGroupRepeated.CheckedChanged += (s, e) =>
            {
                if (IsDisposed) return;
                SaveSettingsFromUi(false);
                ApplySearchFilter();
            };
            _toolbarPanel.Controls.Add(_tglIncludeSubassemblies);
            _toolbarPanel.Controls.Add(_tglOmitSuppressed);
            _toolbarPanel.Controls.Add(_tglOmitVirtual);
            _toolbarPanel.Controls.Add(_tglPreferArea);
            _toolbarPanel.Controls.Add(_tglGroupRepeated);

            // AutoSize is off and the height is fixed at 18, so the label's width comes from
            // layout and long status messages are clipped rather than growing the toolbar.
            _lblStatus = new Label
            {
                AutoSize = false,
                Height = 18,
                BackColor = Color.Transparent,
                ForeColor = ClrTextSec,
                Font = FntSmall,
                Text = "La cotizacion del lote se genera al abrir. Usa Actualizar si cambias lote, configuracion o tarifas."
            };
            _toolbarPanel.Controls.Add(_lblStatus);
        }
    }
}
