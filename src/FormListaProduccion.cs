/*
 * Shows a WinForms window that lists the parts and subassemblies of the active SolidWorks document
 * as a production list, and exports that list to CSV, HTML or Excel 2003 XML. For an assembly,
 * RunAnalysis walks the component tree once into cached occurrences and analyzes each distinct
 * file and configuration once. RebuildAssemblyRowsFromCache then turns that cache into rows under
 * the current toggles; for a part, one row is built per chosen configuration. ApplySearchFilter
 * narrows _rows into _viewRows, and _viewRows feeds the grid, the summary cards and every export.
 * Selecting a grid row selects the matching instances, or shows the matching configuration, back
 * in the source document. Toggle and scope choices are kept in AlredexSettings, and guard flags
 * stop the constructor's own setup from saving them or starting an analysis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using GarsaLor;

namespace GarsaLor
{
    /// <summary>
    /// Each window is bound to one source document. The document, its type flags and its
    /// configuration list are set in the constructor and stay fixed for the life of the window.
    /// </summary>
    public sealed class FormListaProduccion : Form
    {
        // ---------- Layout ----------
        private const int MarginSize = 16;
        private const int Gap = 12;
        /// <summary>
        /// Pixel heights of the bands that Relayout stacks from top to bottom. A part uses
        /// HeaderHeight (70) instead of FilterHeight (98) for its filter band, because the part
        /// layout has no row of toggle chips.
        /// </summary>
        private const int HeaderHeight = 70;
        private const int FilterHeight = 98;
        private const int SummaryHeight = 56;
        private const int FooterHeight = 36;

        // ---------- Theme ----------
        private static readonly Color ClrBg = Color.FromArgb(14, 15, 23);
        private static readonly Color ClrHeader = Color.FromArgb(10, 11, 18);
        private static readonly Color ClrCard = Color.FromArgb(20, 22, 36);
        private static readonly Color ClrCardAlt = Color.FromArgb(17, 19, 30);
        private static readonly Color ClrBorder = Color.FromArgb(32, 35, 54);
        private static readonly Color ClrCyan = Color.FromArgb(0, 210, 215);
        private static readonly Color ClrBlue = Color.FromArgb(122, 162, 247);
        private static readonly Color ClrGreen = Color.FromArgb(48, 196, 119);
        private static readonly Color ClrAmber = Color.FromArgb(255, 193, 37);
        private static readonly Color ClrOrange = Color.FromArgb(255, 107, 53);
        private static readonly Color ClrViolet = Color.FromArgb(160, 110, 255);
        private static readonly Color ClrTextPrim = Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec = Color.FromArgb(110, 115, 155);
        private static readonly Color ClrSearchPlaceholder = Color.FromArgb(88, 94, 126);

        private static readonly Font FntNormal = new Font("Segoe UI", 9f);
        private static readonly Font FntSmall = new Font("Segoe UI", 8.5f);
        private static readonly Font FntSmallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private static readonly Font FntSummaryValue = new Font("Segoe UI", 11f, FontStyle.Bold);

        // ---------- SolidWorks context ----------
        private readonly SldWorks _swApp;
        /// <summary>
        /// The document that was active when the window opened. Analysis and row selection keep
        /// targeting it even if the user switches to another window; ActivateSourceDocument brings
        /// it back before any selection.
        /// </summary>
        private readonly ModelDoc2 _model;
        private readonly bool _isAssembly;
        private readonly bool _isPart;
        private readonly string _docName;
        /// <summary>
        /// Empty for a document that has never been saved. In that case the activation name and the
        /// display name fall back to the window title with its asterisk removed.
        /// </summary>
        private readonly string _sourceDocPath;
        private readonly string _sourceDocActivationName;
        /// <summary>
        /// GetVisibleConfigurationNames always returns at least one name, so the code can read
        /// _configNames[0] as a fallback without a bounds check.
        /// </summary>
        private readonly string[] _configNames;

        // ---------- State ----------
        private bool _hasAnalyzed;
        /// <summary>
        /// True only while RunAnalysis is running. It blocks a second analysis from starting, stops
        /// grid selection from reaching SolidWorks, and keeps the export buttons disabled in
        /// ApplySearchFilter.
        /// </summary>
        private bool _computing;
        /// <summary>
        /// Set by FillGrid while it clears and refills the grid, so that the SelectionChanged
        /// events raised by that refill do not select components in SolidWorks.
        /// </summary>
        private bool _suspendSelectionSync;
        /// <summary>
        /// Set while the constructor assigns saved values to the toggles and combo boxes. The
        /// change handlers see it and skip re-filtering and re-analysis.
        /// </summary>
        private bool _initializingFilters;
        /// <summary>
        /// Blocks SavePersistedOptions, so that loading saved values into the controls does not
        /// write half-loaded state straight back to the settings.
        /// </summary>
        private bool _loadingPersistedState;
        /// <summary>
        /// While true, the search box holds hint text rather than a query. ApplySearchFilter then
        /// treats the search term as empty.
        /// </summary>
        private bool _searchPlaceholderActive = true;
        /// <summary>
        /// Human-readable scope label recorded at the start of each analysis; the HTML and Excel
        /// exports print it in their headers.
        /// </summary>
        private string _lastAnalyzedConfig = "";
        /// <summary>
        /// One entry per component instance from the last assembly analysis. Toggle changes rebuild
        /// _rows from this cache without reading SolidWorks again.
        /// </summary>
        private readonly List<ProductionOccurrence> _assemblyOccurrences = new List<ProductionOccurrence>();
        private readonly List<ProductionRow> _rows = new List<ProductionRow>();
        /// <summary>
        /// The subset of _rows that matches the search box, in the same order. The grid, the
        /// summary cards and all three exports read this list, not _rows.
        /// </summary>
        private readonly List<ProductionRow> _viewRows = new List<ProductionRow>();
        /// <summary>
        /// Cards are kept in the order of the titles in BuildSummaryCards; UpdateSummary writes its
        /// values by index against that order.
        /// </summary>
        private readonly List<SummaryCard> _summaryCards = new List<SummaryCard>();

        // ---------- Header / filter panel ----------
        private Panel _headerPanel;
        private Panel _filterPanel;
        private Panel _summaryPanel;
        private Panel _footerPanel;

        private Label _lblStatus;
        private Label _lblConfig;
        private Label _lblScope;
        private ComboBox _cbConfig;
        private ComboBox _cbScope;
        private AlredexToggleChip _tglAgrupar;
        private AlredexToggleChip _tglSoloChapas;
        private AlredexToggleChip _tglIncluirSubensamblajes;
        private AlredexToggleChip _tglOmitirSuprimidos;
        private AlredexToggleChip _tglOmitirVirtuales;
        private TextBox _txtBuscar;
        private Button _btnAnalizar;
        private Button _btnExcel;
        private Button _btnHtml;
        private Button _btnCsv;
        private Button _btnCerrar;
        private AlredexToggleChip _tglAbrirExportado;
        private AlredexToggleChip _tglAbrirUbicacion;

        // ---------- Grid ----------
        private DataGridView _grid;
        /// <summary>
        /// Column indexes must follow the order of the AddTextColumn calls in BuildGrid, and the
        /// value order in FillGrid and GetRowValues. ApplyGridRowStyle and the HTML export look up
        /// the quantity column by COL_QTY.
        /// </summary>
        private const int COL_ITEM = 0;
        private const int COL_ARCHIVO = 1;
        private const int COL_DESC = 2;
        private const int COL_QTY = 3;
        private const int COL_MAT = 4;
        private const int COL_THICK = 5;
        private const int COL_TYPE = 6;
        private const int COL_PROCESS = 7;
        private const int COL_DIM = 8;
        private const int COL_CFG = 9;
        private const int COL_PATH = 10;

        /// <summary>
        /// A component plus its nested components, built either from the FeatureManager tree or
        /// from the feature walk fallback. CollectAllLevelsFlat later flattens it.
        /// </summary>
        private sealed class ComponentTreeNode
        {
            public Component2 Comp { get; set; }
            public List<ComponentTreeNode> Children { get; } = new List<ComponentTreeNode>();
        }

        /// <summary>
        /// One assembly component instance as captured during analysis. Its flags are read once, so
        /// toggles can filter the cache later without querying the component again.
        /// </summary>
        private sealed class ProductionOccurrence
        {
            public Component2 Component { get; set; }
            public int Level { get; set; }
            public bool IsSuppressed { get; set; }
            public bool ExcludeFromBom { get; set; }
            public bool IsVirtual { get; set; }
            public string FilePath { get; set; } = "";
            public string Config { get; set; } = "";
            public string SelectId { get; set; } = "";
            /// <summary>
            /// Upper-cased key built from file path and configuration. Instances that share a key
            /// share the same Info object and are merged into a single row when grouping is on.
            /// </summary>
            public string InfoKey { get; set; } = "";
            public ProductionDocInfo Info { get; set; }
        }

        /// <summary>
        /// Analysis result for one file and configuration. An em dash in a text field means no
        /// value was found; PopulateDescriptionAndMaterial tests for that dash to decide whether to
        /// keep looking.
        /// </summary>
        private sealed class ProductionDocInfo
        {
            public bool IsAssembly { get; set; }
            public bool IsVirtual { get; set; }
            public bool IsSheetMetal { get; set; }
            public bool IsBent { get; set; }
            public string FileName { get; set; } = "—";
            public string Description { get; set; } = "—";
            public string Material { get; set; } = "—";
            public string Thickness { get; set; } = "—";
            public string FlatDimensions { get; set; } = "—";
        }

        /// <summary>
        /// One line of the grid and of the exports. In grouped mode it stands for every instance
        /// with the same InfoKey, and Quantity counts them.
        /// </summary>
        private sealed class ProductionRow
        {
            public int Item { get; set; }
            public int Level { get; set; }
            public string FileName { get; set; } = "—";
            public string Description { get; set; } = "—";
            public int Quantity { get; set; }
            public string Material { get; set; } = "—";
            public string Thickness { get; set; } = "—";
            public string Type { get; set; } = "Pieza sólida";
            public string Process { get; set; } = "Fabricación";
            public string FlatDimensions { get; set; } = "—";
            public string Config { get; set; } = "—";
            public string FilePath { get; set; } = "—";
            public bool IsAssembly { get; set; }
            public bool IsVirtual { get; set; }
            public bool IsSheetMetal { get; set; }
            public bool IsBent { get; set; }
            /// <summary>
            /// Instance ids that SelectRowInSolidWorks passes to SelectByID2. Grouped rows collect
            /// one id per distinct instance, compared case-insensitively.
            /// </summary>
            public List<string> SelectIds { get; } = new List<string>();
        }

        private sealed class SummaryCard
        {
            public Panel Panel { get; set; }
            public Label ValueLabel { get; set; }
            public Label CaptionLabel { get; set; }
        }

        private sealed class ScopeOption
        {
            public int Mode { get; set; } // 0 = config actual, 1 = todas, 2 = config específica
            public string ConfigName { get; set; } = "";
            public string Label { get; set; } = "";
            /// <summary>
            /// The combo box displays items through ToString, so this makes the scope list show
            /// Label.
            /// </summary>
            public override string ToString() { return Label; }
        }


        public FormListaProduccion(SldWorks swApp)
        {
            // The constructor fails fast: a null application, no active document, or a document
            // that is neither a part nor an assembly throws before any UI is built.
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _model = _swApp.ActiveDoc as ModelDoc2
                     ?? throw new InvalidOperationException("No hay ningún documento activo.");
            _isAssembly = _model is IAssemblyDoc;
            _isPart = _model is IPartDoc;
            if (!_isAssembly && !_isPart)
                throw new InvalidOperationException("Lista de Producción solo está disponible para Piezas (.SLDPRT) y Ensamblajes (.SLDASM).");

            _sourceDocPath = SafeModelPath(_model);
            // The activation name keeps the extension, because ActivateDoc3 and the title
            // comparison in IsSameDocument use it. _docName drops the extension and is used for
            // display and export file names.
            _sourceDocActivationName = !string.IsNullOrWhiteSpace(_sourceDocPath)
                ? Path.GetFileName(_sourceDocPath)
                : SafeModelTitle(_model);
            _docName = !string.IsNullOrWhiteSpace(_sourceDocPath)
                ? Path.GetFileNameWithoutExtension(_sourceDocPath)
                : SafeModelTitle(_model);
            _configNames = GetVisibleConfigurationNames(_model);

            // The UI is built before the options are loaded, because LoadPieceScopeOptions and
            // LoadPersistedOptions write into combo boxes and toggles that BuildUi creates.
            BuildUi();
            AlredexFormTheme.TryApplyWindowIcon((Form)this);

            // Both flags are raised around the loading below. Each assignment to Checked or
            // SelectedIndex fires a change handler, and these flags keep those handlers from
            // saving or analyzing.
            _initializingFilters = true;
            _loadingPersistedState = true;
            LoadPieceScopeOptions();
            LoadPersistedOptions();
            // The active configuration may be missing from _configNames, for example a derived or
            // flat-pattern one that GetVisibleConfigurationNames filtered out. Array.IndexOf then
            // returns -1 and the first entry is selected instead.
            var activeCfg = (_model.GetActiveConfiguration() as Configuration)?.Name ?? _configNames[0];
            int idx = Array.IndexOf(_configNames, activeCfg);
            if (_cbConfig.Items.Count > 0)
                _cbConfig.SelectedIndex = idx >= 0 ? idx : 0;
            _loadingPersistedState = false;
            _initializingFilters = false;
        }

        // ============================================================
        //  UI BUILD
        // ============================================================
        private void BuildUi()
        {
            // Sets fixed window chrome, then creates the five bands. Their bounds stay unset until
            // Relayout runs on Shown or Resize.
            Text = "Lista de Producción - AlredexTools";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = false;
            BackColor = ClrBg;
            ForeColor = ClrTextPrim;
            Font = FntNormal;
            // Client size equals minimum size, and with FixedSingle borders and no maximize box
            // the layout normally runs at 1140 by 760.
            ClientSize = new Size(1140, 760);
            MinimumSize = new Size(1140, 760);

            // ---- Header ----
            _headerPanel = new Panel { BackColor = ClrHeader };
            // The header has no child controls. The title, which shows the document type and name,
            // is drawn on every repaint by AlredexFormTheme.PaintHeader.
            _headerPanel.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                string titleSuffix = _isAssembly ? "Ensamblaje | " + _docName : "Pieza | " + _docName;
                AlredexFormTheme.PaintHeader(g, _headerPanel.ClientRectangle, titleSuffix);
            };
            Controls.Add(_headerPanel);

            // ---- Filters ----
            _filterPanel = new Panel { BackColor = Color.FromArgb(12, 13, 20) };
            _filterPanel.Paint += PaintSectionPanel;
            Controls.Add(_filterPanel);

            // ---- Summary cards ----
            _summaryPanel = new Panel { BackColor = Color.Transparent };
            Controls.Add(_summaryPanel);

            // ---- Grid ----
            _grid = BuildGrid();
            Controls.Add(_grid);

            // ---- Footer ----
            _footerPanel = new Panel { BackColor = Color.Transparent };
            Controls.Add(_footerPanel);

            BuildFilterControls();
            BuildSummaryCards();
            BuildFooter();

            // Relayout must run after the form has a real client size. Shown covers the first
            // display and Resize covers any later change.
            Resize += (s, e) => Relayout();
            Shown += (s, e) => Relayout();
            // Options are saved again on close, so the last toggle and scope state is kept even if
            // no change handler saved it.
            FormClosing += (s, e) => SavePersistedOptions();
        }

        /// <summary>
        /// Builds a read-only grid with single full-row selection. SelectionChanged is the only
        /// event wired, and it drives component selection in SolidWorks.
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
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeight = FooterHeight,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText
            };

            // Header style
            grid.ColumnHeadersDefaultCellStyle.BackColor = ClrCard;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ClrTextSec;
            grid.ColumnHeadersDefaultCellStyle.Font = FntSmallBold;

            grid.DefaultCellStyle.BackColor = ClrCardAlt;
            grid.DefaultCellStyle.ForeColor = ClrTextPrim;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 32, 52);
            grid.DefaultCellStyle.SelectionForeColor = ClrTextPrim;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 20, 32);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = ClrTextPrim;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 32, 52);
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = ClrTextPrim;

            AddTextColumn(grid, "Ítem", 42f, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Archivo", 130f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Descripción", 175f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Cantidad", 54f, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Material", 92f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Espesor (mm)", 72f, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Tipo", 88f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Proceso", 96f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Desplegado (L x A x E)", 150f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Configuración", 82f, DataGridViewContentAlignment.MiddleLeft);
            AddTextColumn(grid, "Ruta", 190f, DataGridViewContentAlignment.MiddleLeft);
            // The path column stays in the grid but is hidden. FillGrid still fills it, the search
            // still matches on it, and the exports still write it.
            grid.Columns[COL_PATH].Visible = false;

            grid.SelectionChanged += Grid_SelectionChanged;
            return grid;
        }

        /// <summary>
        /// FillWeight values are relative shares of the width under Fill mode; for example 42
        /// against a total of about 1171 gives the item column a small slice. Columns are not
        /// sortable, so the grid order always follows Item numbering.
        /// </summary>
        private static void AddTextColumn(DataGridView grid, string header, float fillWeight, DataGridViewContentAlignment alignment)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                ReadOnly = true,
                FillWeight = fillWeight,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle =
                {
                    Alignment = alignment,
                    WrapMode = DataGridViewTriState.True
                }
            };
            grid.Columns.Add(col);
        }

        private void BuildFilterControls()
        {
            // Assemblies show the configuration selector; parts hide it and use the scope combo
            // instead. Visibility and Enabled are set from the document type here, once.
            _lblConfig = MakeLabel(_isAssembly ? "Configuración:" : "Configuración actual:", MarginSize, Gap);
            _lblConfig.Visible = _isAssembly;
            _filterPanel.Controls.Add(_lblConfig);

            _cbConfig = MakeCombo();
            foreach (var cfg in _configNames) _cbConfig.Items.Add(cfg);
            _cbConfig.Enabled = _isAssembly;
            _cbConfig.Visible = _isAssembly;
            _filterPanel.Controls.Add(_cbConfig);

            // These two plain strings are temporary for parts, because LoadPieceScopeOptions
            // replaces them with ScopeOption items. For assemblies they stay, but hidden.
            _lblScope = MakeLabel("Alcance:", 0, Gap);
            _cbScope = MakeCombo();
            _cbScope.Items.Add("Configuración actual");
            _cbScope.Items.Add("Todas las configuraciones");
            _cbScope.DropDownWidth = 200;
            _cbScope.SelectedIndex = 0;
            _lblScope.Visible = _isPart;
            _cbScope.Visible = _isPart;
            _cbScope.Enabled = _isPart;
            _filterPanel.Controls.Add(_lblScope);
            _filterPanel.Controls.Add(_cbScope);

            _btnAnalizar = MakeButton("Analizar", 108, 30, ClrCard, ClrCyan);
            _btnAnalizar.Click += (s, e) => RunAnalysis();
            _filterPanel.Controls.Add(_btnAnalizar);

            _tglAgrupar = MakeToggle("Agrupar iguales", true, ClrCyan);
            _tglSoloChapas = MakeToggle("Solo chapas", false, ClrGreen);
            _tglIncluirSubensamblajes = MakeToggle("Incluir subensamblajes", true, ClrViolet);
            _tglOmitirSuprimidos = MakeToggle("Omitir suprimidos", true, ClrAmber);
            _tglOmitirVirtuales = MakeToggle("Omitir virtuales", true, ClrOrange);
            // The assembly-only filters are hidden for parts, but they are still created and
            // wired, so the code reading them never meets null.
            if (_isPart)
            {
                _tglAgrupar.Visible = false;
                _tglSoloChapas.Visible = false;
                _tglIncluirSubensamblajes.Visible = false;
                _tglOmitirSuprimidos.Visible = false;
                _tglOmitirVirtuales.Visible = false;
            }

            _filterPanel.Controls.Add(_tglAgrupar);
            _filterPanel.Controls.Add(_tglSoloChapas);
            _filterPanel.Controls.Add(_tglIncluirSubensamblajes);
            _filterPanel.Controls.Add(_tglOmitirSuprimidos);
            _filterPanel.Controls.Add(_tglOmitirVirtuales);

            // Toggle changes only re-filter cached data. The scope and configuration combos
            // instead call handlers that may run a full analysis.
            _tglAgrupar.CheckedChanged += (s, e) => HandleAssemblyFilterToggleChanged();
            _tglSoloChapas.CheckedChanged += (s, e) => HandleAssemblyFilterToggleChanged();
            _tglIncluirSubensamblajes.CheckedChanged += (s, e) => HandleAssemblyFilterToggleChanged();
            _tglOmitirSuprimidos.CheckedChanged += (s, e) => HandleAssemblyFilterToggleChanged();
            _tglOmitirVirtuales.CheckedChanged += (s, e) => HandleAssemblyFilterToggleChanged();
            _cbScope.SelectedIndexChanged += (s, e) => HandleScopeChanged();
            _cbConfig.SelectedIndexChanged += (s, e) => HandleAssemblyConfigChanged();

            // Starts showing the hint text in the placeholder colour. SearchBox_Enter and
            // SearchBox_Leave swap between hint and query.
            _txtBuscar = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(14, 16, 26),
                ForeColor = ClrSearchPlaceholder,
                Font = FntSmall,
                Text = "Buscar archivo, descripción, material..."
            };
            _txtBuscar.Enter += SearchBox_Enter;
            _txtBuscar.Leave += SearchBox_Leave;
            // TextChanged also fires when Enter and Leave replace the text. Leave raises the
            // placeholder flag before writing the hint, so the hint is never used as a search
            // term.
            _txtBuscar.TextChanged += (s, e) => { if (!_searchPlaceholderActive) ApplySearchFilter(); };
            _filterPanel.Controls.Add(_txtBuscar);

            _lblStatus = new Label
            {
                AutoSize = false,
                Height = 18,
                BackColor = Color.Transparent,
                ForeColor = ClrTextSec,
                Font = FntSmall,
                Text = _isAssembly
                    ? "Selecciona la configuración y pulsa Analizar."
                    : "Selecciona el alcance y pulsa Analizar."
            };
            _filterPanel.Controls.Add(_lblStatus);
        }

        /// <summary>
        /// Creates the five cards in a fixed order. UpdateSummary fills the values by the same
        /// index order: rows, units, sheet metal, bent, subassemblies.
        /// </summary>
        private void BuildSummaryCards()
        {
            string[] titles = { "Filas", "Unidades", "Chapas", "Plegadas", "Subensamblajes" };
            foreach (string title in titles)
            {
                var panel = new Panel { BackColor = ClrCard };
                panel.Paint += PaintSummaryCard;

                var lblValue = new Label
                {
                    Text = "0",
                    AutoSize = false,
                    Height = 20,
                    BackColor = Color.Transparent,
                    ForeColor = ClrTextPrim,
                    Font = FntSummaryValue,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var lblCaption = new Label
                {
                    Text = title,
                    AutoSize = false,
                    Height = 16,
                    BackColor = Color.Transparent,
                    ForeColor = ClrTextSec,
                    Font = FntSmall,
                    TextAlign = ContentAlignment.MiddleLeft
                };

                panel.Controls.Add(lblValue);
                panel.Controls.Add(lblCaption);
                _summaryPanel.Controls.Add(panel);
                _summaryCards.Add(new SummaryCard { Panel = panel, ValueLabel = lblValue, CaptionLabel = lblCaption });
            }
        }

        /// <summary>
        /// Export buttons start disabled and are enabled only once an analysis has produced visible
        /// rows. The two open-after-export toggles save settings as soon as they change.
        /// </summary>
        private void BuildFooter()
        {
            _btnExcel = MakeButton("Excel", 88, 32, Color.FromArgb(10, 24, 18), ClrGreen);
            _btnHtml = MakeButton("HTML", 88, 32, Color.FromArgb(16, 18, 30), ClrBlue);
            _btnCsv = MakeButton("CSV", 88, 32, Color.FromArgb(20, 16, 30), ClrViolet);
            _btnCerrar = MakeButton("Cerrar", 92, 32, ClrCard, ClrTextSec);
            _tglAbrirExportado = MakeToggle("Abrir exportado", false, ClrBlue);
            _tglAbrirUbicacion = MakeToggle("Abrir ubicación", false, ClrCyan);
            // These stay disabled until RunAnalysis or ApplySearchFilter finds visible rows
            // outside an analysis.
            _btnExcel.Enabled = false; _btnHtml.Enabled = false; _btnCsv.Enabled = false;
            _btnExcel.Click += (s, e) => ExportExcelXml();
            _btnHtml.Click += (s, e) => ExportHtml();
            _btnCsv.Click += (s, e) => ExportCsv();
            _btnCerrar.Click += (s, e) => Close();
            _tglAbrirExportado.CheckedChanged += (s, e) => SavePersistedOptions();
            _tglAbrirUbicacion.CheckedChanged += (s, e) => SavePersistedOptions();
            _footerPanel.Controls.Add(_tglAbrirExportado);
            _footerPanel.Controls.Add(_tglAbrirUbicacion);
            _footerPanel.Controls.Add(_btnExcel);
            _footerPanel.Controls.Add(_btnHtml);
            _footerPanel.Controls.Add(_btnCsv);
            _footerPanel.Controls.Add(_btnCerrar);
        }

        /// <summary>
        /// Only parts use this. The list becomes current configuration (Mode 0), all configurations
        /// (Mode 1), then one Mode 2 entry per visible configuration, so a part with configs A and
        /// B has four items.
        /// </summary>
        private void LoadPieceScopeOptions()
        {
            if (!_isPart || _cbScope == null) return;
            _cbScope.Items.Clear();
            _cbScope.Items.Add(new ScopeOption { Mode = 0, Label = "Configuración actual" });
            _cbScope.Items.Add(new ScopeOption { Mode = 1, Label = "Todas las configuraciones" });
            foreach (var cfg in _configNames)
            {
                _cbScope.Items.Add(new ScopeOption { Mode = 2, ConfigName = cfg, Label = cfg });
            }

            // Runs while _initializingFilters is set, so the resulting SelectedIndexChanged does
            // not start an analysis.
            _cbScope.SelectedIndex = 0;
        }

        /// <summary>
        /// Always returns a ScopeOption. Assemblies, and a part whose combo still holds plain
        /// strings, get a Mode 0 default.
        /// </summary>
        private ScopeOption GetSelectedPieceScope()
        {
            return _isPart && _cbScope != null
                ? (_cbScope.SelectedItem as ScopeOption ?? new ScopeOption { Mode = 0, Label = "Configuración actual" })
                : new ScopeOption { Mode = 0, Label = "Configuración actual" };
        }

        /// <summary>
        /// Copies the saved toggles, then maps the saved part scope back to a combo index. Saved
        /// scope values other than 1 and 2 fall back to index 0.
        /// </summary>
        private void LoadPersistedOptions()
        {
            var opt = AlredexSettings.Current.ListaProduccion;
            _tglAgrupar.Checked = opt.AgruparIguales;
            _tglSoloChapas.Checked = opt.SoloChapas;
            _tglIncluirSubensamblajes.Checked = opt.IncluirSubensamblajes;
            _tglOmitirSuprimidos.Checked = opt.OmitirSuprimidos;
            _tglOmitirVirtuales.Checked = opt.OmitirVirtuales;
            _tglAbrirExportado.Checked = opt.OpenExportedDocumentAfterExport;
            _tglAbrirUbicacion.Checked = opt.OpenExportFolderAfterExport;

            if (_isPart && _cbScope != null && _cbScope.Items.Count > 0)
            {
                int target = 0;
                if (opt.PieceConfigScope == 1)
                {
                    target = 1;
                }
                else if (opt.PieceConfigScope == 2 && !string.IsNullOrWhiteSpace(opt.PieceSpecificConfigName))
                {
                    // A specific configuration is found by name, ignoring case. If it no longer
                    // exists the target stays 0, the current configuration.
                    for (int i = 0; i < _cbScope.Items.Count; i++)
                    {
                        var item = _cbScope.Items[i] as ScopeOption;
                        if (item != null && item.Mode == 2 &&
                            string.Equals(item.ConfigName, opt.PieceSpecificConfigName, StringComparison.OrdinalIgnoreCase))
                        {
                            target = i;
                            break;
                        }
                    }
                }

                // Clamps the index into the list, so a saved target can never select outside the
                // items.
                _cbScope.SelectedIndex = Math.Max(0, Math.Min(_cbScope.Items.Count - 1, target));
            }
        }

        /// <summary>
        /// Writes every toggle and the part scope to the shared settings object, then saves. Any
        /// failure is swallowed, so a settings error never blocks the UI.
        /// </summary>
        private void SavePersistedOptions()
        {
            if (_loadingPersistedState) return;

            try
            {
                var opt = AlredexSettings.Current.ListaProduccion;
                // Each ?? gives the toggle's constructor default. That covers a call arriving
                // before the control exists.
                opt.AgruparIguales = _tglAgrupar?.Checked ?? true;
                opt.SoloChapas = _tglSoloChapas?.Checked ?? false;
                opt.IncluirSubensamblajes = _tglIncluirSubensamblajes?.Checked ?? true;
                opt.OmitirSuprimidos = _tglOmitirSuprimidos?.Checked ?? true;
                opt.OmitirVirtuales = _tglOmitirVirtuales?.Checked ?? true;
                opt.OpenExportedDocumentAfterExport = _tglAbrirExportado?.Checked ?? false;
                opt.OpenExportFolderAfterExport = _tglAbrirUbicacion?.Checked ?? false;

                var scope = GetSelectedPieceScope();
                opt.PieceConfigScope = scope.Mode;
                // The specific configuration name is stored only for Mode 2; the other modes clear
                // it.
                opt.PieceSpecificConfigName = scope.Mode == 2 ? (scope.ConfigName ?? "") : "";

                AlredexSettings.Save();
            }
            catch
            {
            }
        }

        private void HandleAssemblyFilterToggleChanged()
        {
            SavePersistedOptions();
            // Before the first analysis there is no cache to filter, so only the save above
            // happens.
            if (_initializingFilters || _computing || !_hasAnalyzed) return;
            if (!_isAssembly)
            {
                ApplySearchFilter();
                return;
            }

            // Assemblies regroup and refilter the cached occurrences. Parts have no assembly
            // toggles to honour and only refresh the view.
            RebuildAssemblyRowsFromCache();
            ApplySearchFilter();
        }

        /// <summary>
        /// For parts, changing the scope means reading different configurations, so it re-runs the
        /// full analysis once one has been done.
        /// </summary>
        private void HandleScopeChanged()
        {
            SavePersistedOptions();
            if (_initializingFilters || _computing || !_hasAnalyzed || !_isPart) return;
            RunAnalysis();
        }

        private void HandleAssemblyConfigChanged()
        {
            // This handler checks the init flag before saving, so the constructor's own config
            // selection is not written to settings.
            if (_initializingFilters)
                return;

            SavePersistedOptions();
            if (_computing || !_hasAnalyzed || !_isAssembly)
                return;

            RunAnalysis();
        }

        // ============================================================
        //  LAYOUT
        // ============================================================
        private void Relayout()
        {
            // Example with the default 1140 by 760 client area and an assembly: width is 1108, the
            // filter band starts at 86, the summary at 196, and the grid at 264. The footer sits
            // at 708, so the grid height is 708 - 12 - 264 = 432, never less than 180.
            int width = ClientSize.Width - MarginSize * 2;
            int top = HeaderHeight + MarginSize;

            _headerPanel.Bounds = new Rectangle(0, 0, ClientSize.Width, HeaderHeight);

            int filterHeight = _isPart ? HeaderHeight : FilterHeight;
            _filterPanel.Bounds = new Rectangle(MarginSize, top, width, filterHeight);
            LayoutFilterPanel();
            top += filterHeight + Gap;

            _summaryPanel.Bounds = new Rectangle(MarginSize, top, width, SummaryHeight);
            LayoutSummaryPanel();
            top += SummaryHeight + Gap;

            int gridTop = top;
            int footerTop = ClientSize.Height - MarginSize - FooterHeight;
            _footerPanel.Bounds = new Rectangle(MarginSize, footerTop, width, FooterHeight);
            LayoutFooterPanel();

            int gridHeight = Math.Max(180, footerTop - Gap - gridTop);
            _grid.Bounds = new Rectangle(MarginSize, gridTop, width, gridHeight);
        }

        private void LayoutFilterPanel()
        {
            int left = MarginSize;
            // controlY takes the value of COL_PATH, 10, so the first row of controls sits 10
            // pixels below the top of the filter panel.
            int controlY = COL_PATH;
            int gapFilter = 42;
            int statusOffsetY = 72;
            if (_isPart)
            {
                _lblScope.Location = new Point(left, controlY + 5);
                _cbScope.Bounds = new Rectangle(left + 74, controlY, 260, 26);
                statusOffsetY = 44;
            }
            else
            {
                _cbConfig.Bounds = new Rectangle(left + 122, controlY, 220, 26);
                _lblConfig.Location = new Point(left, controlY + 5);
            }
            // Analizar sits flush right. With a 1108-wide panel it lands at x = 1108 - 16 - 108 =
            // 984.
            _btnAnalizar.Bounds = new Rectangle(
                _filterPanel.Width - MarginSize - 108,
                controlY - 1,
                108,
                30);
            int searchWidth = 272;
            // The search box sits 12 pixels left of Analizar: x = 1108 - 16 - 108 - 12 - 272 = 700
            // on the default panel.
            _txtBuscar.Bounds = new Rectangle(
                _filterPanel.Width - MarginSize - 108 - Gap - searchWidth,
                controlY,
                searchWidth,
                24);
            // The chips form a second row at y 42. The gap after the first chip is 12 and after
            // each later one is 10, the value of COL_PATH.
            if (_isAssembly)
            {
                int chipX = left;
                LayoutToggle(_tglAgrupar, ref chipX, gapFilter, Gap);
                LayoutToggle(_tglSoloChapas, ref chipX, gapFilter, COL_PATH);
                LayoutToggle(_tglIncluirSubensamblajes, ref chipX, gapFilter, COL_PATH);
                LayoutToggle(_tglOmitirSuprimidos, ref chipX, gapFilter, COL_PATH);
                LayoutToggle(_tglOmitirVirtuales, ref chipX, gapFilter, COL_PATH);
            }
            _lblStatus.Bounds = new Rectangle(left, statusOffsetY, _filterPanel.Width - MarginSize * 2, 16);
        }

        /// <summary>
        /// Places one control and advances x by its width plus spacing. The caller's running x lets
        /// the next chip follow. In the calls above, y receives gapFilter (42) and spacing receives
        /// Gap or COL_PATH.
        /// </summary>
        private static void LayoutToggle(AlredexToggleChip toggle, ref int x, int y, int spacing)
        {
            if (toggle == null) return;
            toggle.Location = new Point(x, y);
            x += toggle.Width + spacing;
        }

        private void LayoutSummaryPanel()
        {
            if (_summaryCards.Count == 0) return;

            int gap = COL_PATH;
            int totalWidth = _summaryPanel.Width;
            // Splits the width evenly with 10-pixel gaps and integer division. At 1108 wide with
            // five cards, (1108 - 40) / 5 = 213, leaving the last few pixels unused.
            int cardWidth = (totalWidth - (_summaryCards.Count - 1) * gap) / _summaryCards.Count;
            int left = 0;

            foreach (var card in _summaryCards)
            {
                card.Panel.Bounds = new Rectangle(left, 0, cardWidth, SummaryHeight);
                card.ValueLabel.Bounds = new Rectangle(14, COL_PATH, cardWidth - 28, 20);
                card.CaptionLabel.Bounds = new Rectangle(14, 32, cardWidth - 28, 16);
                left += cardWidth + gap;
            }
        }

        private void LayoutFooterPanel()
        {
            int left = 0;
            if (_tglAbrirExportado != null)
            {
                _tglAbrirExportado.Location = new Point(left, 4);
                left += _tglAbrirExportado.Width + COL_PATH;
            }

            if (_tglAbrirUbicacion != null)
            {
                _tglAbrirUbicacion.Location = new Point(left, 4);
            }

            // Buttons are placed right to left with 10-pixel gaps. If the buttons keep the widths
            // passed to MakeButton, Cerrar lands at 1016, CSV at 918, HTML at 820 and Excel at 722
            // in a 1108-wide footer.
            int right = _footerPanel.Width;
            right -= _btnCerrar.Width;
            _btnCerrar.Location = new Point(right, 2);
            right -= COL_PATH;
            right -= _btnCsv.Width;
            _btnCsv.Location = new Point(right, 2);
            right -= COL_PATH;
            right -= _btnHtml.Width;
            _btnHtml.Location = new Point(right, 2);
            right -= COL_PATH;
            right -= _btnExcel.Width;
            _btnExcel.Location = new Point(right, 2);
        }

        // ============================================================
        //  ANALYSIS
        // ============================================================
        private void RunAnalysis()
        {
            // The source document must be reachable before anything else, because selection and
            // configuration switching act on it; if it cannot be reached, a warning is shown and
            // nothing changes.
            if (_computing) return;
            if (!EnsureSourceDocumentAvailable())
            {
                AlredexToast.Show(this, "No se encontró el documento origen para analizar.", ToastType.Warning, 3000);
                return;
            }
            SavePersistedOptions();
            // All action buttons are disabled for the whole run; the finally block decides what to
            // re-enable.
            _computing = true;
            _btnAnalizar.Enabled = false;
            _btnExcel.Enabled = false;
            _btnHtml.Enabled = false;
            _btnCsv.Enabled = false;
            _lblStatus.Text = _isAssembly
                ? "Analizando configuración seleccionada..."
                : "Analizando alcance seleccionado...";
            _lblStatus.ForeColor = ClrCyan;

            var oldCursor = Cursor.Current;
            UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // Assemblies use the selected configuration, or the first visible one if nothing
                // is selected. Parts use the scope option instead.
                string asmCfg = _cbConfig.SelectedItem?.ToString() ?? _configNames[0];
                var pieceScope = GetSelectedPieceScope();
                // The label stored for exports is the scope text for Mode 0 and Mode 1, and the
                // configuration name for Mode 2.
                _lastAnalyzedConfig = _isPart
                    ? (pieceScope.Mode == 1 ? "Todas las configuraciones" :
                       pieceScope.Mode == 2 ? pieceScope.ConfigName : "Configuración actual")
                    : asmCfg;

                // Both lists are cleared first, so a failed run leaves no rows from an earlier
                // analysis mixed with new ones.
                _rows.Clear();
                _assemblyOccurrences.Clear();
                if (_isAssembly)
                {
                    var assemblyOccurrences = ExtractRows(asmCfg);
                    _assemblyOccurrences.AddRange(assemblyOccurrences);
                    RebuildAssemblyRowsFromCache();
                }
                else
                {
                    var partRows = ExtractRowsForPart(pieceScope);
                    _rows.AddRange(partRows);
                }

                // Runs while _computing is still true, so ApplySearchFilter fills the grid but
                // leaves the export buttons off and skips the status text. The finally block
                // completes both.
                _hasAnalyzed = true;
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ListaProduccion", "RunAnalysis");
                // Clearing _hasAnalyzed makes UpdateStatusFromVisibleRows in finally return early,
                // so the red error message stays visible.
                _hasAnalyzed = false;
                _lblStatus.Text = "Error al analizar el documento.";
                _lblStatus.ForeColor = Color.FromArgb(232, 78, 78);
                AlredexToast.Show(this, "Error al analizar Lista de Producción: " + ex.Message, ToastType.Error, 3000);
            }
            finally
            {
                // Once _computing is false, the export buttons follow whether any rows are
                // visible, and the status line is recomputed from _rows and _viewRows.
                _computing = false;
                _btnAnalizar.Enabled = true;
                bool hasRows = _hasAnalyzed && _viewRows.Count > 0;
                _btnExcel.Enabled = hasRows;
                _btnHtml.Enabled = hasRows;
                _btnCsv.Enabled = hasRows;
                UpdateStatusFromVisibleRows();
                UseWaitCursor = false;
                Cursor.Current = oldCursor;
            }
        }

        /// <summary>
        /// Builds one row per target configuration, each with quantity 1. AnalyzeComponentDocument
        /// does the configuration switching and reading, using the source path; for an already open
        /// part, AcquirePartModel returns that open document and it is not closed.
        /// </summary>
        private List<ProductionRow> ExtractRowsForPart(ScopeOption scope)
        {
            var rows = new List<ProductionRow>();
            var activeCfg = ObtenerNombreConfiguracionActiva(_model);

            var targetCfgs = new List<string>();
            // Mode 0 uses the active configuration, or the first visible one if the active name is
            // blank. Mode 1 takes every visible name once, ignoring case. Mode 2 with a blank name
            // adds nothing and yields no rows.
            if (scope == null || scope.Mode == 0)
            {
                targetCfgs.Add(string.IsNullOrWhiteSpace(activeCfg) ? _configNames[0] : activeCfg);
            }
            else if (scope.Mode == 1)
            {
                targetCfgs.AddRange(_configNames.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase));
            }
            else if (!string.IsNullOrWhiteSpace(scope.ConfigName))
            {
                targetCfgs.Add(scope.ConfigName);
            }

            foreach (var cfg in targetCfgs)
            {
                // The last three arguments mark the part as non-virtual and not an assembly, with
                // no source component, so the file name comes from the path or the model title.
                var info = AnalyzeComponentDocument(
                    _sourceDocPath,
                    cfg,
                    _model,
                    false,
                    false,
                    null);

                rows.Add(new ProductionRow
                {
                    Item = rows.Count + 1,
                    Level = 0,
                    FileName = info.FileName,
                    Description = info.Description,
                    Quantity = 1,
                    Material = info.Material,
                    Thickness = info.Thickness,
                    Type = ResolveType(info),
                    Process = ResolveProcess(info),
                    FlatDimensions = info.FlatDimensions,
                    Config = string.IsNullOrWhiteSpace(cfg) ? "—" : cfg,
                    FilePath = string.IsNullOrWhiteSpace(_sourceDocPath) ? "—" : _sourceDocPath,
                    IsAssembly = false,
                    IsVirtual = false,
                    IsSheetMetal = info.IsSheetMetal,
                    IsBent = info.IsBent
                });
            }

            // Restaurar configuración activa original (sólo cuando realmente cambiamos de config).
            if (!string.IsNullOrWhiteSpace(activeCfg) &&
                !string.Equals(ObtenerNombreConfiguracionActiva(_model), activeCfg, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The active configuration is shown again only if it differs from the one
                    // found now. Errors are ignored, so a failed restore does not discard rows
                    // already built.
                    _model.ShowConfiguration2(activeCfg);
                    _model.EditRebuild3();
                }
                catch
                {
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns one occurrence per component instance in tree order, each with its
        /// ProductionDocInfo attached. It does not build rows; RebuildAssemblyRowsFromCache does
        /// that.
        /// </summary>
        private List<ProductionOccurrence> ExtractRows(string asmConfig)
        {
            var occurrences = new List<ProductionOccurrence>();
            // An assembly with no components returns an empty list before any configuration is
            // changed.
            var topNodes = GetTopLevelNodesInTreeOrder(_model);
            if (topNodes.Count == 0) return new List<ProductionOccurrence>();

            // Activar la configuración seleccionada antes de recorrer los componentes.
            string originalCfg = (_model.GetActiveConfiguration() as Configuration)?.Name ?? "";
            bool cfgChanged = !string.Equals(originalCfg, asmConfig, StringComparison.OrdinalIgnoreCase);
            // The selected configuration is shown before the walk, so the suppression state, BOM
            // exclusion and referenced configuration of each component are read as they are in
            // that configuration.
            if (cfgChanged) _model.ShowConfiguration2(asmConfig);

            // Flattens the tree depth-first and records each instance's level, so subcomponents
            // follow their parent in the list.
            CollectAllLevelsFlat(topNodes, occurrences, 0);

            // This cache lives only for this call. Ten instances of the same part in the same
            // configuration open and measure that file once.
            var infoCache = new Dictionary<string, ProductionDocInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var occurrence in occurrences)
            {
                var comp = occurrence.Component;
                if (comp == null) continue;

                string compPath = occurrence.FilePath;
                string compCfg = occurrence.Config;
                bool isVirtual = occurrence.IsVirtual;
                ModelDoc2 loadedDoc = SafeComponentModel(comp);
                // A component counts as an assembly if its loaded model is one, or, when it is not
                // loaded, if its path ends in .SLDASM in any letter case.
                bool isAsm = loadedDoc is IAssemblyDoc ||
                             string.Equals(Path.GetExtension(compPath ?? ""), ".SLDASM", StringComparison.OrdinalIgnoreCase);
                // Virtual components have no path, so their key is built from the component name;
                // see BuildInfoKey.
                string infoKey = BuildInfoKey(compPath, compCfg, isVirtual, comp);

                if (!infoCache.TryGetValue(infoKey, out var info))
                {
                    info = AnalyzeComponentDocument(compPath, compCfg, loadedDoc, isVirtual, isAsm, comp);
                    infoCache[infoKey] = info;
                }

                occurrence.InfoKey = infoKey;
                occurrence.Info = info;
            }

            return occurrences;
        }

        /// <summary>
        /// Rebuilds _rows from _assemblyOccurrences under the current toggles and renumbers them.
        /// It reads no SolidWorks state, so toggle changes apply immediately.
        /// </summary>
        private void RebuildAssemblyRowsFromCache()
        {
            _rows.Clear();
            // Parts keep their rows in _rows directly. For them this call would leave _rows empty,
            // and only RunAnalysis fills it.
            if (!_isAssembly) return;

            bool agrupar = _tglAgrupar != null && _tglAgrupar.Checked;
            var grouped = new Dictionary<string, ProductionRow>(StringComparer.OrdinalIgnoreCase);

            foreach (var occurrence in _assemblyOccurrences)
            {
                if (!ShouldIncludeAssemblyOccurrence(occurrence)) continue;

                string compPath = occurrence.FilePath;
                string compCfg = occurrence.Config;
                var info = occurrence.Info;
                if (info == null) continue;

                // Grouping merges occurrences that share an InfoKey into the row created by the
                // first one; that row keeps the first occurrence's level, path and configuration.
                if (agrupar)
                {
                    if (!grouped.TryGetValue(occurrence.InfoKey, out var existing))
                    {
                        existing = CreateRowFromInfo(info, compPath, compCfg, occurrence.Level);
                        grouped[occurrence.InfoKey] = existing;
                        _rows.Add(existing);
                    }

                    // New grouped rows start at quantity 0 and every occurrence adds one. Three
                    // instances of the same file and configuration give Quantity 3 and up to three
                    // distinct SelectIds.
                    existing.Quantity += 1;
                    if (!string.IsNullOrWhiteSpace(occurrence.SelectId) &&
                        !existing.SelectIds.Any(id => string.Equals(id, occurrence.SelectId, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.SelectIds.Add(occurrence.SelectId);
                    }
                }
                else
                {
                    var row = CreateRowFromInfo(info, compPath, compCfg, occurrence.Level);
                    row.Quantity = 1;
                    if (!string.IsNullOrWhiteSpace(occurrence.SelectId)) row.SelectIds.Add(occurrence.SelectId);
                    _rows.Add(row);
                }
            }

            // Item numbers are assigned after filtering, so they always run 1, 2, 3 over the rows
            // that survive the toggles.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Item = i + 1;
        }

        /// <summary>
        /// Applies the toggles to one cached occurrence. They are checked in order: virtual, then
        /// suppressed or excluded from BOM, then the subassembly toggle for assemblies, then
        /// sheet-metal-only for everything else.
        /// </summary>
        private bool ShouldIncludeAssemblyOccurrence(ProductionOccurrence occurrence)
        {
            if (occurrence == null || occurrence.Info == null) return false;
            if (_tglOmitirVirtuales != null && _tglOmitirVirtuales.Checked && occurrence.IsVirtual) return false;
            // Suppressed components and components excluded from the BOM are dropped by the same
            // toggle.
            if (_tglOmitirSuprimidos != null && _tglOmitirSuprimidos.Checked && (occurrence.IsSuppressed || occurrence.ExcludeFromBom)) return false;
            // The sheet-metal-only filter never removes subassemblies; only the subassembly toggle
            // decides their fate.
            if (occurrence.Info.IsAssembly)
                return _tglIncluirSubensamblajes == null || _tglIncluirSubensamblajes.Checked;
            if (_tglSoloChapas != null && _tglSoloChapas.Checked && !occurrence.Info.IsSheetMetal)
                return false;
            return true;
        }

        /// <summary>
        /// Quantity starts at 0 because the caller sets it: grouped rows count up from 0, and
        /// ungrouped rows set 1.
        /// </summary>
        private ProductionRow CreateRowFromInfo(ProductionDocInfo info, string path, string compCfg, int level)
        {
            return new ProductionRow
            {
                Level = level,
                FileName = info.FileName,
                Description = info.Description,
                Quantity = 0,
                Material = info.Material,
                Thickness = info.Thickness,
                Type = ResolveType(info),
                Process = ResolveProcess(info),
                FlatDimensions = info.FlatDimensions,
                Config = string.IsNullOrWhiteSpace(compCfg) ? "—" : compCfg,
                FilePath = string.IsNullOrWhiteSpace(path) ? "—" : path,
                IsAssembly = info.IsAssembly,
                IsVirtual = info.IsVirtual,
                IsSheetMetal = info.IsSheetMetal,
                IsBent = info.IsBent
            };
        }

        /// <summary>
        /// Returns one ProductionDocInfo through one of four paths. Assemblies get only description
        /// and material from their loaded model. Path-less (virtual) parts are read from the loaded
        /// model, with FlatDimensions N/D. Parts whose file cannot be opened get only description
        /// and material. Other parts are fully measured in the requested configuration.
        /// </summary>
        private ProductionDocInfo AnalyzeComponentDocument(string path, string configName, ModelDoc2 loadedDoc, bool isVirtual, bool isAssembly, Component2 sourceComponent)
        {
            var info = new ProductionDocInfo
            {
                IsAssembly = isAssembly,
                IsVirtual = isVirtual,
                FileName = ResolveFileName(path, loadedDoc, sourceComponent)
            };

            // Subassemblies are not measured, so thickness and flat dimensions keep their em dash
            // defaults.
            if (isAssembly)
            {
                PopulateDescriptionAndMaterial(info, loadedDoc, configName);
                return info;
            }

            bool closeAfterUse;
            ModelDoc2 doc = null;
            // With no file path the part can only be read through the component's in-memory model,
            // and no configuration switch is made on it.
            if (string.IsNullOrWhiteSpace(path))
            {
                PopulateDescriptionAndMaterial(info, loadedDoc, configName);
                if (loadedDoc != null)
                {
                    double thicknessMillimeters = GetNativeThickness(loadedDoc);
                    if (thicknessMillimeters > 0.0)
                    {
                        info.IsSheetMetal = true;
                        info.Thickness = FormatMm(thicknessMillimeters);
                        info.IsBent = DetectarChapaPlegadaReal(loadedDoc);
                        info.FlatDimensions = "N/D";
                    }
                }
                return info;
            }

            // Reuses an already open document or opens the file read-only. closeAfterUse is true
            // only in the second case, so documents the user had open are never closed here.
            doc = AcquirePartModel(path, out closeAfterUse);
            if (doc == null)
            {
                PopulateDescriptionAndMaterial(info, loadedDoc, configName);
                return info;
            }

            string originalConfig = ObtenerNombreConfiguracionActiva(doc);
            bool configSwitched = false;
            try
            {
                // A switch is made only when a configuration was asked for and differs from the
                // active one. If ShowConfiguration2 throws, configSwitched stays false and the
                // active configuration is read instead.
                if (!string.IsNullOrWhiteSpace(configName) &&
                    !string.Equals(configName, originalConfig, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        doc.ShowConfiguration2(configName);
                        configSwitched = true;
                    }
                    catch
                    {
                        // Si la config del componente no existe en el doc actual, continuamos con la activa.
                    }
                }

                // Description and material are read after the switch, so configuration-specific
                // properties come from the requested configuration.
                PopulateDescriptionAndMaterial(info, doc, configName);

                // A positive thickness from the first SheetMetal feature is what marks a part as
                // sheet metal. The bend test runs only for sheet metal.
                double thicknessMillimeters = GetNativeThickness(doc);
                bool isSheetMetal = thicknessMillimeters > 0.0;
                bool isBent = isSheetMetal && DetectarChapaPlegadaReal(doc);

                info.IsSheetMetal = isSheetMetal;
                info.IsBent = isBent;
                info.Thickness = isSheetMetal ? FormatMm(thicknessMillimeters) : "—";
                // The native thickness is passed in metres, dividing millimetres by 1000, for
                // example 1.5 mm becomes 0.0015. The flat size formatter then uses it in place of
                // the bounding box's smallest side.
                info.FlatDimensions = isSheetMetal
                    ? CalcularDimensionesChapaComoNesting(doc, isBent, thicknessMillimeters / 1000.0)
                    : "—";
            }
            finally
            {
                // The original configuration is restored and rebuilt only if this method changed
                // it. Restoration is attempted even when measuring throws.
                if (configSwitched && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        doc.ShowConfiguration2(originalConfig);
                        doc.EditRebuild3();
                    }
                    catch
                    {
                    }
                }

                // Closes by title, only documents this method opened itself, after the
                // configuration is restored.
                if (closeAfterUse)
                {
                    try { _swApp.CloseDoc(doc.GetTitle()); } catch { }
                }
            }

            return info;
        }

        /// <summary>
        /// Fills Material and Description only where they still hold the em dash default. Errors in
        /// either stage are swallowed, leaving the defaults in place.
        /// </summary>
        private void PopulateDescriptionAndMaterial(ProductionDocInfo info, ModelDoc2 doc, string configName)
        {
            if (info == null || doc == null) return;

            try
            {
                if (doc is IPartDoc part)
                {
                    string database;
                    // Material is asked for the named configuration first, then for the empty name
                    // as a second try. Only non-blank results, trimmed, replace the default.
                    string material = part.GetMaterialPropertyName2(configName ?? "", out database);
                    if (string.IsNullOrWhiteSpace(material))
                        material = part.GetMaterialPropertyName2("", out database);
                    if (!string.IsNullOrWhiteSpace(material))
                        info.Material = material.Trim();
                }
            }
            catch
            {
            }

            try
            {
                // Configuration-specific properties are searched before the document-level ones,
                // the empty name, so a configuration value wins when both exist.
                string[] configs = new[] { configName ?? "", "" };
                foreach (var cfg in configs)
                {
                    var cpm = doc.Extension.get_CustomPropertyManager(cfg);
                    if (cpm == null) continue;
                    var props = ReadAllProperties(cpm);
                    // The candidate keys are tried in order and the first non-blank value wins. A
                    // part with both description and nombre properties therefore shows its
                    // description.
                    if (info.Description == "—")
                    {
                        var descTuple = FindPropWithKey(props, "description", "descripcion", "descripción", "descripcion corta", "descripción corta", "nombre", "name", "title");
                        if (!string.IsNullOrWhiteSpace(descTuple.Item2)) info.Description = descTuple.Item2;
                    }
                    if (string.IsNullOrWhiteSpace(info.Material) || info.Material == "—")
                    {
                        var matTuple = FindPropWithKey(props, "material", "mat", "materiales");
                        if (!string.IsNullOrWhiteSpace(matTuple.Item2)) info.Material = matTuple.Item2;
                    }
                    // Stops early once both fields are filled, so document-level properties are
                    // not read when the configuration supplied both.
                    if (info.Description != "—" && info.Material != "—") break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the first usable name from the path without extension, then the model title
        /// without its asterisk and extension, then the component name. If all three fail it
        /// returns the literal [Virtual].
        /// </summary>
        private static string ResolveFileName(string path, ModelDoc2 doc, Component2 comp)
        {
            if (!string.IsNullOrWhiteSpace(path))
                return Path.GetFileNameWithoutExtension(path);

            try
            {
                string title = doc?.GetTitle();
                if (!string.IsNullOrWhiteSpace(title))
                    return Path.GetFileNameWithoutExtension(title.Replace("*", ""));
            }
            catch
            {
            }

            try
            {
                string name = comp?.Name2;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch
            {
            }

            return "[Virtual]";
        }

        /// <summary>
        /// Type and process labels are chosen by the same priority: assembly, then bent sheet
        /// metal, then flat sheet metal, then solid part.
        /// </summary>
        private static string ResolveType(ProductionDocInfo info)
        {
            if (info.IsAssembly) return "Subensamblaje";
            if (info.IsSheetMetal && info.IsBent) return "Chapa plegada";
            if (info.IsSheetMetal) return "Chapa sin pliegue";
            return "Pieza sólida";
        }

        private static string ResolveProcess(ProductionDocInfo info)
        {
            if (info.IsAssembly) return "Montaje";
            if (info.IsSheetMetal && info.IsBent) return "Corte + Plegado";
            if (info.IsSheetMetal) return "Corte";
            return "Fabricación";
        }

        /// <summary>
        /// Example: path C:\P\a.SLDPRT with configuration Default gives C:\P\A.SLDPRT|DEFAULT. A
        /// path-less component named Bracket-1 gives __VIRTUAL__|BRACKET-1|DEFAULT. Upper-casing
        /// makes the keys match regardless of letter case.
        /// </summary>
        private static string BuildInfoKey(string path, string configName, bool isVirtual, Component2 comp)
        {
            if (!string.IsNullOrWhiteSpace(path))
                return (path + "|" + configName).ToUpperInvariant();

            string name = "VIRTUAL";
            try { name = comp?.Name2 ?? name; } catch { }
            return ("__VIRTUAL__|" + name + "|" + configName).ToUpperInvariant();
        }

        /// <summary>
        /// Returns null for a blank path or when the file cannot be opened after the retries. In
        /// both cases the caller falls back to reading only description and material.
        /// </summary>
        private ModelDoc2 AcquirePartModel(string path, out bool closeAfterUse)
        {
            closeAfterUse = false;
            if (string.IsNullOrWhiteSpace(path) || _swApp == null) return null;

            try
            {
                // A document already open by this full path is returned as is, and closeAfterUse
                // stays false.
                if (_swApp.GetOpenDocumentByName(path) is ModelDoc2 open) return open;
            }
            catch
            {
            }

            // Error and warning codes are discarded; only whether a document came back matters.
            var doc = OpenPartWithRetries(path, readOnly: true, out _, out _);
            if (doc != null) closeAfterUse = true;
            return doc;
        }

        /// <summary>
        /// Rebuilds _viewRows from _rows with the normalized search term, then refreshes the grid,
        /// the summary cards, the status text and the export buttons, in that order.
        /// </summary>
        private void ApplySearchFilter()
        {
            var term = _searchPlaceholderActive ? "" : NormalizeSearchTerm(_txtBuscar.Text);
            _viewRows.Clear();

            IEnumerable<ProductionRow> query = _rows;
            if (!string.IsNullOrWhiteSpace(term))
            {
                query = query.Where(r => RowMatchesSearch(r, term));
            }

            _viewRows.AddRange(query);
            FillGrid(_viewRows);
            UpdateSummary();
            UpdateStatusFromVisibleRows();
            // Export buttons are never enabled while an analysis is running, even if rows are
            // visible.
            bool hasRows = _hasAnalyzed && _viewRows.Count > 0 && !_computing;
            _btnExcel.Enabled = hasRows;
            _btnHtml.Enabled = hasRows;
            _btnCsv.Enabled = hasRows;
        }

        /// <summary>
        /// Chooses one of four messages: nothing analyzed yet (the text is left as is), analysis
        /// with no rows, filter hiding every row, filter showing some rows, or everything showing.
        /// </summary>
        private void UpdateStatusFromVisibleRows()
        {
            if (_computing || _lblStatus == null) return;

            // Before any successful analysis the existing text is kept; after a failure that is
            // the error message.
            if (!_hasAnalyzed)
            {
                return;
            }

            if (_rows.Count == 0)
            {
                _lblStatus.Text = "Análisis completado. No se generaron filas para el documento actual.";
                _lblStatus.ForeColor = ClrAmber;
                return;
            }

            if (_viewRows.Count == 0)
            {
                _lblStatus.Text = string.Format("Filtro aplicado. No hay filas visibles de {0} analizadas.", _rows.Count);
                _lblStatus.ForeColor = ClrAmber;
                return;
            }

            // A non-blank query counts as filtering even when it happens to match every row, so
            // the filter message is shown rather than the plain completion message.
            bool filteredView = !_searchPlaceholderActive && !string.IsNullOrWhiteSpace(_txtBuscar.Text);
            if (_viewRows.Count != _rows.Count || filteredView)
            {
                _lblStatus.Text = string.Format("Filtro aplicado. Mostrando {0} de {1} fila(s).", _viewRows.Count, _rows.Count);
                _lblStatus.ForeColor = ClrGreen;
                return;
            }

            _lblStatus.Text = string.Format("Análisis completo. {0} fila(s) listas para revisar o exportar.", _rows.Count);
            _lblStatus.ForeColor = ClrGreen;
        }

        /// <summary>
        /// Folds case and accents for matching. Descripción decomposes under FormD into o plus a
        /// combining acute, the mark is dropped, the rest is lower-cased, and the result is
        /// descripcion.
        /// </summary>
        private static string NormalizeSearchTerm(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string normalized = value.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        /// <summary>
        /// A blank term matches everything, and a blank field never matches a non-blank term. The
        /// term is expected to be normalized already; the candidate is normalized here on every
        /// call.
        /// </summary>
        private static bool ContainsNormalized(string candidate, string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return true;
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            return NormalizeSearchTerm(candidate).Contains(term);
        }

        /// <summary>
        /// Tests every displayed column, including the hidden path and the item and quantity
        /// numbers, so typing 3 also finds rows with item 3 or quantity 3.
        /// </summary>
        private static bool RowMatchesSearch(ProductionRow row, string term)
        {
            string[] fields =
            {
                row.Item.ToString(CultureInfo.InvariantCulture),
                row.FileName,
                row.Description,
                row.Material,
                row.Quantity.ToString(CultureInfo.InvariantCulture),
                row.Thickness,
                row.Type,
                row.Process,
                row.FlatDimensions,
                row.Config,
                row.FilePath
            };

            return fields.Any(f => ContainsNormalized(f, term));
        }

        /// <summary>
        /// Replaces all grid rows with the given list, keeping its order, and ends with nothing
        /// selected, so no component stays selected from an earlier view.
        /// </summary>
        private void FillGrid(List<ProductionRow> rows)
        {
            _suspendSelectionSync = true;
            _grid.Rows.Clear();

            foreach (var row in rows)
            {
                int idx = _grid.Rows.Add(
                    row.Item.ToString(CultureInfo.InvariantCulture),
                    row.FileName,
                    row.Description,
                    row.Quantity.ToString(CultureInfo.InvariantCulture),
                    row.Material,
                    row.Thickness,
                    row.Type,
                    row.Process,
                    row.FlatDimensions,
                    row.Config,
                    row.FilePath
                );

                var gridRow = _grid.Rows[idx];
                // The Tag keeps the ProductionRow, so Grid_SelectionChanged can reach its
                // SelectIds and configuration without parsing cell text.
                gridRow.Tag = row;
                ApplyGridRowStyle(gridRow, row);
            }

            _grid.ClearSelection();
            _suspendSelectionSync = false;
        }

        /// <summary>
        /// The text colour marks the type: violet for assemblies, blue for bent sheet metal, green
        /// for flat sheet metal, default for solids. The selection colour matches it, so the colour
        /// survives highlighting.
        /// </summary>
        private void ApplyGridRowStyle(DataGridViewRow row, ProductionRow data)
        {
            if (row == null || data == null) return;

            Color rowColor = ClrTextPrim;
            if (data.IsAssembly) rowColor = ClrViolet;
            else if (data.IsSheetMetal && data.IsBent) rowColor = ClrBlue;
            else if (data.IsSheetMetal) rowColor = ClrGreen;

            foreach (DataGridViewCell cell in row.Cells)
            {
                cell.Style.ForeColor = rowColor;
                cell.Style.SelectionForeColor = rowColor;
            }

            // Quantities above one are highlighted in cyan on top of the row colour, to stand out
            // when grouping merged instances.
            if (data.Quantity > 1)
            {
                row.Cells[COL_QTY].Style.ForeColor = ClrCyan;
                row.Cells[COL_QTY].Style.SelectionForeColor = ClrCyan;
            }
        }

        /// <summary>
        /// All figures count visible rows only. A grouped row of quantity 3 plus a single row gives
        /// Filas 2 and Unidades 4; Chapas counts both bent and flat sheet metal.
        /// </summary>
        private void UpdateSummary()
        {
            int rows = _viewRows.Count;
            int units = _viewRows.Sum(r => r.Quantity);
            int sheetMetal = _viewRows.Count(r => r.IsSheetMetal);
            int bent = _viewRows.Count(r => r.IsSheetMetal && r.IsBent);
            int assemblies = _viewRows.Count(r => r.IsAssembly);

            string[] values =
            {
                rows.ToString(CultureInfo.InvariantCulture),
                units.ToString(CultureInfo.InvariantCulture),
                sheetMetal.ToString(CultureInfo.InvariantCulture),
                bent.ToString(CultureInfo.InvariantCulture),
                assemblies.ToString(CultureInfo.InvariantCulture)
            };

            for (int i = 0; i < _summaryCards.Count && i < values.Length; i++)
                _summaryCards[i].ValueLabel.Text = values[i];
        }

        /// <summary>
        /// Ignored during grid refills and analysis. Otherwise the first selected row's
        /// ProductionRow drives selection in SolidWorks.
        /// </summary>
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_suspendSelectionSync || _computing) return;
            if (_grid.SelectedRows.Count == 0) return;

            var row = _grid.SelectedRows[0].Tag as ProductionRow;
            if (row == null) return;

            SelectRowInSolidWorks(row);
        }

        /// <summary>
        /// Activates the source document and clears its selection. For a part it then shows the
        /// row's configuration; for an assembly it selects every instance of the row. All failures
        /// are swallowed so the grid stays usable.
        /// </summary>
        private void SelectRowInSolidWorks(ProductionRow row)
        {
            if (row == null || _swApp == null) return;

            try
            {
                var activeDoc = ActivateSourceDocument();
                if (activeDoc == null) return;
                activeDoc.ClearSelection2(true);

                if (_isPart)
                {
                    // Part rows always carry a configuration name or an em dash; the dash is not
                    // blank, so it too is passed to ShowConfiguration2, whose exception is caught.
                    if (!string.IsNullOrWhiteSpace(row.Config))
                    {
                        try
                        {
                            activeDoc.ShowConfiguration2(row.Config);
                            activeDoc.EditRebuild3();
                        }
                        catch
                        {
                        }
                    }
                    return;
                }

                if (row.SelectIds.Count == 0) return;
                ModelDocExtension ext = activeDoc.Extension;
                if (ext == null) return;

                // The first instance replaces the selection and later ones are appended, so a
                // grouped row of three highlights all three components together.
                bool append = false;
                foreach (var selectId in row.SelectIds)
                {
                    if (string.IsNullOrWhiteSpace(selectId)) continue;

                    try
                    {
                        ext.SelectByID2(selectId, "COMPONENT", 0.0, 0.0, 0.0, append, 0, null, 0);
                        append = true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three ways in turn: the active document if it is the source, activation by name,
        /// then a lookup by full path. The last returns the open document without making it active.
        /// </summary>
        private ModelDoc2 ActivateSourceDocument()
        {
            if (_swApp.ActiveDoc is ModelDoc2 active && IsSameDocument(active, _sourceDocPath, _sourceDocActivationName))
                return active;

            try
            {
                int err = 0;
                // Activation is asked not to rebuild, so switching back to the source document
                // does not trigger a rebuild.
                if (_swApp.ActivateDoc3(_sourceDocActivationName, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err) is ModelDoc2 activated)
                    return activated;
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(_sourceDocPath) && _swApp.GetOpenDocumentByName(_sourceDocPath) is ModelDoc2 opened)
                    return opened;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns any exception from activation into false, so RunAnalysis can show a warning
        /// instead of failing.
        /// </summary>
        private bool EnsureSourceDocumentAvailable()
        {
            try
            {
                return ActivateSourceDocument() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Full paths decide when both sides have one, even if they differ. Titles are compared
        /// only when a path is missing, which is the case for unsaved documents.
        /// </summary>
        private static bool IsSameDocument(ModelDoc2 model, string expectedPath, string expectedActivationName)
        {
            if (model == null) return false;

            try
            {
                string path = model.GetPathName() ?? "";
                if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(expectedPath))
                    return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }

            try
            {
                string title = model.GetTitle() ?? "";
                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(expectedActivationName))
                    return string.Equals(title, expectedActivationName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }

            return false;
        }

        private static string SafeComponentPath(Component2 comp)
        {
            try { return comp?.GetPathName() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// The referenced configuration is preferred. If it is blank or unreadable, the active
        /// configuration of the component's loaded model is used, and an empty string if neither is
        /// available.
        /// </summary>
        private static string SafeComponentConfig(Component2 comp)
        {
            try
            {
                string cfg = comp?.ReferencedConfiguration;
                if (!string.IsNullOrWhiteSpace(cfg)) return cfg;
            }
            catch
            {
            }

            try
            {
                var doc = comp?.GetModelDoc2() as ModelDoc2;
                return doc != null ? ObtenerNombreConfiguracionActiva(doc) : "";
            }
            catch
            {
                return "";
            }
        }

        private static bool SafeIsVirtual(Component2 comp)
        {
            try { return comp != null && comp.IsVirtual; } catch { return false; }
        }

        private static ModelDoc2 SafeComponentModel(Component2 comp)
        {
            try { return comp?.GetModelDoc2() as ModelDoc2; } catch { return null; }
        }

        private static string SafeModelPath(ModelDoc2 model)
        {
            try { return model?.GetPathName() ?? ""; } catch { return ""; }
        }

        private static string SafeModelTitle(ModelDoc2 model)
        {
            try { return model?.GetTitle()?.Replace("*", "") ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Lists configuration names for the selectors. Blank names, case-insensitive duplicates,
        /// names containing FLAT-PATTERN, FLATPATTERN or DESPLEGADO, and configurations with a
        /// parent are all skipped.
        /// </summary>
        private static string[] GetVisibleConfigurationNames(ModelDoc2 model)
        {
            var configs = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            object[] rawNames = null;
            try { rawNames = model?.GetConfigurationNames() as object[]; }
            catch { rawNames = null; }

            if (rawNames != null)
            {
                foreach (var raw in rawNames)
                {
                    string cfgName = raw?.ToString();
                    if (string.IsNullOrWhiteSpace(cfgName)) continue;
                    // HashSet.Add returns false for a name already seen, so only the first
                    // spelling of a name that repeats with different case is kept.
                    if (!seen.Add(cfgName)) continue;

                    var upper = cfgName.ToUpperInvariant();
                    if (upper.Contains("FLAT-PATTERN") ||
                        upper.Contains("FLATPATTERN") ||
                        upper.Contains("DESPLEGADO"))
                    {
                        continue;
                    }

                    // If the configuration cannot be looked up it is treated as top-level and
                    // kept.
                    bool isDerived = false;
                    try
                    {
                        var cfg = model.GetConfigurationByName(cfgName) as Configuration;
                        if (cfg != null)
                            isDerived = cfg.GetParent() != null;
                    }
                    catch
                    {
                    }

                    if (isDerived)
                        continue;

                    configs.Add(cfgName);
                }
            }

            // Guarantees a non-empty result: the active configuration name, or the literal Default
            // if even that is unavailable.
            if (configs.Count == 0)
            {
                string activeCfg = "";
                try { activeCfg = (model?.GetActiveConfiguration() as Configuration)?.Name ?? ""; } catch { activeCfg = ""; }
                if (!string.IsNullOrWhiteSpace(activeCfg))
                    configs.Add(activeCfg);
                else
                    configs.Add("Default");
            }

            return configs.ToArray();
        }

        /// <summary>
        /// Prefers the FeatureManager tree, which keeps display order and nesting. It falls back to
        /// walking features and component children when the tree gives nothing.
        /// </summary>
        private static List<ComponentTreeNode> GetTopLevelNodesInTreeOrder(ModelDoc2 doc)
        {
            var topNodes = new List<ComponentTreeNode>();
            if (doc == null) return topNodes;

            if (TryBuildComponentTreeFromVisual(doc, topNodes) && topNodes.Count > 0)
                return topNodes;

            BuildComponentTreeFromFeatureWalk(doc, topNodes);
            return topNodes;
        }

        /// <summary>
        /// Tries the bottom FeatureManager pane first, then the top one. It reports success only if
        /// at least one component was found, so an empty tree triggers the feature walk fallback.
        /// </summary>
        private static bool TryBuildComponentTreeFromVisual(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            ITreeControlItem root = null;
            try
            {
                var fm = doc.FeatureManager;
                if (fm != null)
                {
                    try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneBottom); } catch { }
                    if (root == null)
                    {
                        try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop); } catch { }
                    }
                }
            }
            catch
            {
            }

            if (root == null) return false;

            bool foundAny = false;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            TraverseVisualTreeComponents(root, 0, null, topNodes, visited, ref foundAny);
            return foundAny;
        }

        /// <summary>
        /// Walks the siblings under parent. Each component not yet visited becomes a node and its
        /// subtree is walked one level deeper. Non-component items are entered only at depth 0,
        /// keeping the current parent, so folders at the top level are searched but folders inside
        /// components are not.
        /// </summary>
        private static void TraverseVisualTreeComponents(
            ITreeControlItem parent,
            int depth,
            ComponentTreeNode parentNode,
            List<ComponentTreeNode> topNodes,
            HashSet<string> visited,
            ref bool foundAny)
        {
            ITreeControlItem node = null;
            try { node = parent?.GetFirstChild(); } catch { node = null; }

            while (node != null)
            {
                try
                {
                    if (node.Object is Component2 comp && !comp.IsRoot())
                    {
                        string key = BuildComponentInstanceKey(comp);
                        // A blank key cannot be tracked, so such components are always added. A
                        // repeated non-blank key is skipped together with its whole subtree.
                        if (string.IsNullOrWhiteSpace(key) || visited.Add(key))
                        {
                            var current = new ComponentTreeNode { Comp = comp };
                            if (parentNode == null) topNodes.Add(current);
                            else parentNode.Children.Add(current);
                            foundAny = true;

                            TraverseVisualTreeComponents(node, depth + 1, current, topNodes, visited, ref foundAny);
                        }
                    }
                    else if (depth == 0 && ShouldTraverseRootNode(node))
                    {
                        // Depth stays 0 when entering a top-level folder, so components inside the
                        // folder become top-level nodes and nested folders are entered too.
                        TraverseVisualTreeComponents(node, depth, parentNode, topNodes, visited, ref foundAny);
                    }
                }
                catch
                {
                }

                try { node = node.GetNext(); } catch { break; }
            }
        }

        /// <summary>
        /// The fallback tree: every component feature at the root becomes a top-level node, and its
        /// descendants come from GetChildren. It shares one visited set so no instance is added
        /// twice.
        /// </summary>
        private static void BuildComponentTreeFromFeatureWalk(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                Feature feature = doc.FirstFeature() as Feature;
                while (feature != null)
                {
                    try
                    {
                        if (feature.GetSpecificFeature2() is Component2 comp && !comp.IsRoot())
                        {
                            string key = BuildComponentInstanceKey(comp);
                            if (string.IsNullOrWhiteSpace(key) || visited.Add(key))
                            {
                                var current = new ComponentTreeNode { Comp = comp };
                                topNodes.Add(current);
                                // Children are added recursively through the component API, since
                                // the feature walk only yields root-level components.
                                BuildChildrenFallback(current, visited);
                            }
                        }
                    }
                    catch
                    {
                    }

                    try { feature = feature.GetNextFeature() as Feature; }
                    catch { break; }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the direct children of a component and recurses into each. Root components and
        /// already visited keys are skipped, following the same blank-key rule as the tree walk.
        /// </summary>
        private static void BuildChildrenFallback(ComponentTreeNode parentNode, HashSet<string> visited)
        {
            if (parentNode?.Comp == null) return;

            object[] kids = null;
            try { kids = parentNode.Comp.GetChildren() as object[]; }
            catch { kids = null; }

            if (kids == null || kids.Length == 0) return;

            foreach (var item in kids)
            {
                if (!(item is Component2 child) || child.IsRoot()) continue;
                string key = BuildComponentInstanceKey(child);
                if (!string.IsNullOrWhiteSpace(key) && !visited.Add(key)) continue;

                var node = new ComponentTreeNode { Comp = child };
                parentNode.Children.Add(node);
                BuildChildrenFallback(node, visited);
            }
        }

        /// <summary>
        /// Uses the select-by-ID string where available, since SelectRowInSolidWorks passes the
        /// same value back to SelectByID2. Falls back to Name2, then to an empty string.
        /// </summary>
        private static string BuildComponentInstanceKey(Component2 comp)
        {
            if (comp == null) return string.Empty;

            try
            {
                string selectId = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(selectId)) return selectId;
            }
            catch
            {
            }

            try
            {
                string name = comp.Name2;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a top-level non-component tree item is worth entering. Blank text is
        /// entered; text containing any listed word, after trimming and lower-casing, is skipped.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string txt = "";
            try { txt = (node.Text ?? "").Trim().ToLowerInvariant(); } catch { txt = ""; }

            // Ignoramos nodos administrativos típicos del FeatureManager.
            if (string.IsNullOrWhiteSpace(txt)) return true;

            string[] blocked =
            {
                "relaciones de posicion", "relaciones de posición", "mates",
                "historial", "history", "sensores", "sensors", "anotaciones", "annotations",
                "origen", "origin", "ecuaciones", "equations", "cámara", "camara", "camera",
                "luces", "lights", "escenas", "scenes"
            };

            // This is a substring test, so an item whose text is Mates followed by a count, or any
            // text containing origin, is still skipped.
            return !blocked.Any(b => txt.Contains(b));
        }

        /// <summary>
        /// Depth-first pre-order: a parent is written before its children. Top nodes A (with
        /// children B and C) and D give A at level 0, B and C at level 1, then D at level 0.
        /// </summary>
        private static void CollectAllLevelsFlat(
            List<ComponentTreeNode> nodes,
            List<ProductionOccurrence> result,
            int level)
        {
            foreach (var node in nodes)
            {
                Component2 comp = node?.Comp;
                if (comp == null || comp.IsRoot()) continue;

                bool excludedFromBom = false;
                try { excludedFromBom = comp.ExcludeFromBOM; } catch { }
                bool isVirtual = false;
                try { isVirtual = comp.IsVirtual; } catch { }

                result.Add(new ProductionOccurrence
                {
                    Component = comp,
                    Level = level,
                    IsSuppressed = IsComponentSuppressed(comp),
                    ExcludeFromBom = excludedFromBom,
                    IsVirtual = isVirtual,
                    FilePath = SafeComponentPath(comp),
                    Config = SafeComponentConfig(comp),
                    SelectId = BuildComponentInstanceKey(comp)
                });

                // Every nested level is collected. Whether subassemblies themselves appear as rows
                // is decided later by the subassembly toggle.
                if (node.Children.Count > 0)
                    CollectAllLevelsFlat(node.Children, result, level + 1);
            }
        }

        /// <summary>
        /// GetSuppression is read first. IsSuppressed is consulted only if that call throws, and
        /// false is returned if both fail.
        /// </summary>
        private static bool IsComponentSuppressed(Component2 comp)
        {
            if (comp == null) return false;
            try
            {
                int state = comp.GetSuppression();
                return state == (int)swComponentSuppressionState_e.swComponentSuppressed;
            }
            catch
            {
            }

            try
            {
                return comp.IsSuppressed();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads every custom property into a case-insensitive dictionary, keeping only entries
        /// with a non-blank name and a non-blank value. Any failure returns what was read so far.
        /// </summary>
        private static Dictionary<string, string> ReadAllProperties(ICustomPropertyManager cpm)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object names = null;
                object types = null;
                object resolvedValues = null;
                object values = null;
                object linkTos = null;

                // GetAll3 fills the arrays by reference, in the order names, types, values,
                // resolve codes, links; values land in the variable named resolvedValues.
                cpm.GetAll3(ref names, ref types, ref resolvedValues, ref values, ref linkTos);

                var nameArr = names as object[];
                var resolvedArr = resolvedValues as object[];
                if (nameArr == null) return result;

                for (int i = 0; i < nameArr.Length; i++)
                {
                    string key = nameArr[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    string val = null;
                    // The fourth array holds resolve-status codes, not property text.
                    if (resolvedArr != null && i < resolvedArr.Length)
                        val = resolvedArr[i]?.ToString();

                    if (!string.IsNullOrWhiteSpace(val))
                        result[key] = val;
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Returns the first candidate key that has a non-blank value, together with that value, or
        /// (null, null). Callers read only Item2, the value.
        /// </summary>
        private static (string Item1, string Item2) FindPropWithKey(Dictionary<string, string> props, params string[] candidates)
        {
            foreach (var c in candidates)
            {
                if (props.TryGetValue(c, out var v) && !string.IsNullOrWhiteSpace(v))
                    return (c, v);
            }
            return (null, null);
        }

        /// <summary>
        /// Makes up to three silent attempts, pausing 140 ms after each failure. The error and
        /// warning codes from the last attempt are reported, and null is returned if every attempt
        /// fails.
        /// </summary>
        private ModelDoc2 OpenPartWithRetries(string path, bool readOnly, out int err, out int warn)
        {
            err = 0;
            warn = 0;
            int options = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
            if (readOnly) options |= (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                int localErr = 0, localWarn = 0;
                ModelDoc2 doc = null;
                try
                {
                    // Part documents are hidden while opening read-only, so measured parts do not
                    // pop up as windows. The finally block turns visibility back on even if
                    // OpenDoc6 throws.
                    if (readOnly) _swApp.DocumentVisible(false, (int)swDocumentTypes_e.swDocPART);
                    doc = _swApp.OpenDoc6(path, (int)swDocumentTypes_e.swDocPART, options, "", ref localErr, ref localWarn);
                }
                finally
                {
                    if (readOnly) { try { _swApp.DocumentVisible(true, (int)swDocumentTypes_e.swDocPART); } catch { } }
                }

                if (doc != null)
                {
                    err = localErr;
                    warn = localWarn;
                    return doc;
                }

                err = localErr;
                warn = localWarn;
                System.Threading.Thread.Sleep(140);
            }

            return null;
        }

        /// <summary>
        /// Returns the thickness in millimetres from the first SheetMetal feature, converting from
        /// metres; 0.0015 becomes 1.5. It returns 0 when there is no such feature, its thickness is
        /// not positive, or any call fails.
        /// </summary>
        private static double GetNativeThickness(ModelDoc2 doc)
        {
            try
            {
                Feature f = doc.FirstFeature() as Feature;
                while (f != null)
                {
                    try
                    {
                        if (f.GetTypeName2() == "SheetMetal")
                        {
                            if (f.GetDefinition() is SheetMetalFeatureData smData && smData.Thickness > 0.0)
                            {
                                return smData.Thickness * 1000.0;
                            }
                            // The search stops at the first SheetMetal feature even if its
                            // thickness is not usable, so later SheetMetal features are never
                            // checked.
                            break;
                        }
                        f = f.GetNextFeature() as Feature;
                    }
                    catch { break; }
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Up to three decimals, no trailing zeros, always a dot: 2.0 gives 2, 1.5 gives 1.5,
        /// 1.23456 gives 1.235.
        /// </summary>
        private static string FormatMm(double valueMm)
        {
            return valueMm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the flat size as L x A x E mm, or N/D. Bent parts are first put in a flattened
        /// state, through a flat configuration, an unsuppressed FlatPattern feature, or both;
        /// unbent parts are measured as they are. Any configuration switch is undone in finally.
        /// </summary>
        private static string CalcularDimensionesChapaComoNesting(
            ModelDoc2 model,
            bool esPlegada,
            double thickM)
        {
            var part = model as PartDoc;
            if (part == null) return "N/D";

            string originalConfig = ObtenerNombreConfiguracionActiva(model);
            string flatConfig = string.Empty;
            Feature flatPatternFeat = null;
            bool configSwitched = false;
            bool flatPatternTemporarilyUnsuppressed = false;

            try
            {
                // A configuration whose name contains FLAT or DESPLEGADO is shown if it differs
                // from the current one; that is recorded so finally can switch back.
                if (esPlegada)
                {
                    flatConfig = BuscarConfiguracionDesplegada(model);
                    if (!string.IsNullOrWhiteSpace(flatConfig) &&
                        !string.Equals(flatConfig, originalConfig, StringComparison.OrdinalIgnoreCase))
                    {
                        model.ShowConfiguration2(flatConfig);
                        configSwitched = true;
                    }

                    // With neither a flat configuration nor a FlatPattern feature there is no way
                    // to flatten the part, so N/D is returned.
                    flatPatternFeat = BuscarFlatPatternFeature(model);
                    if (flatPatternFeat == null && string.IsNullOrWhiteSpace(flatConfig))
                        return "N/D";

                    if (flatPatternFeat != null)
                    {
                        try
                        {
                            flatPatternFeat.Select2(false, 0);
                            model.EditUnsuppress2();
                            // The temporary flag is raised only when no flat configuration was
                            // found, so finally suppresses the feature again only in the original
                            // configuration. If unsuppressing fails without a flat configuration
                            // the result is N/D; with one, measuring continues.
                            flatPatternTemporarilyUnsuppressed = string.IsNullOrWhiteSpace(flatConfig);
                        }
                        catch
                        {
                            if (string.IsNullOrWhiteSpace(flatConfig))
                                return "N/D";
                        }
                    }

                    // The rebuild makes the bounding box below reflect the flattened geometry.
                    model.EditRebuild3();
                }

                // The three box sides are sorted, so the smallest is taken as thickness and the
                // largest as length, whatever the part's orientation.
                object box = part.GetPartBox(true);
                if (!TryGetOrderedPartBoxDimensions(box as double[], out double thicknessM, out double widthM, out double lengthM))
                    return "N/D";

                // The sheet metal thickness, when known, replaces the box's smallest side. A bent
                // part's box can be larger than the sheet if flattening did not take effect.
                double espesorMm = thickM > 0 ? (thickM * 1000.0) : (thicknessM * 1000.0);

                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} x {1} x {2} mm",
                    FormatDimensionMm(lengthM * 1000.0),
                    FormatDimensionMm(widthM * 1000.0),
                    FormatDimensionMm(espesorMm));
            }
            catch
            {
                return "N/D";
            }
            finally
            {
                if (flatPatternFeat != null && flatPatternTemporarilyUnsuppressed)
                {
                    // The suppression is applied to the current configuration only, which puts back
                    // the suppressed state the feature had there before the temporary unsuppress.
                    try { flatPatternFeat.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null); } catch { }
                }

                if (configSwitched && !string.IsNullOrWhiteSpace(originalConfig))
                {
                    try
                    {
                        model.ShowConfiguration2(originalConfig);
                        model.EditRebuild3();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Needs six numbers, min x, y, z followed by max x, y, z. Example: (0, 0, 0, 0.5, 0.002,
        /// 0.3) gives sides 0.5, 0.002 and 0.3, sorted to thickness 0.002, width 0.3, length 0.5,
        /// which formats as 500 x 300 x 2 mm.
        /// </summary>
        private static bool TryGetOrderedPartBoxDimensions(double[] box, out double thicknessM, out double widthM, out double lengthM)
        {
            thicknessM = 0.0;
            widthM = 0.0;
            lengthM = 0.0;
            if (box == null || box.Length < 6) return false;

            var dims = new List<double>
            {
                Math.Abs(box[3] - box[0]),
                Math.Abs(box[4] - box[1]),
                Math.Abs(box[5] - box[2])
            };

            if (dims[0] <= 0.0 || dims[1] <= 0.0 || dims[2] <= 0.0) return false;

            // Any side of zero or less has already returned false, so the sorted values are all
            // positive.
            dims.Sort();
            thicknessM = dims[0];
            widthM = dims[1];
            lengthM = dims[2];
            return true;
        }

        private static string FormatDimensionMm(double valueMm)
        {
            return valueMm.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the name through the ConfigurationManager. A null model, missing manager or failed
        /// call gives an empty string, which callers treat as no configuration to restore.
        /// </summary>
        private static string ObtenerNombreConfiguracionActiva(ModelDoc2 model)
        {
            try
            {
                return model?.ConfigurationManager?.ActiveConfiguration?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first configuration whose name contains FLAT or DESPLEGADO in any case; for
        /// example a name ending in SM-FLAT-PATTERN matches. Returns an empty string when none
        /// match or the names cannot be read.
        /// </summary>
        private static string BuscarConfiguracionDesplegada(ModelDoc2 model)
        {
            try
            {
                var names = model?.GetConfigurationNames() as object[];
                if (names == null) return string.Empty;

                foreach (var raw in names)
                {
                    var name = raw?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    var upper = name.ToUpperInvariant();
                    if (upper.Contains("FLAT") || upper.Contains("DESPLEGADO"))
                        return name;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first feature of type FlatPattern, ignoring case. A failure while walking
        /// the features returns null rather than continuing.
        /// </summary>
        private static Feature BuscarFlatPatternFeature(ModelDoc2 model)
        {
            var feat = model?.FirstFeature() as Feature;
            while (feat != null)
            {
                try
                {
                    if (feat.GetTypeName2().Equals("FlatPattern", StringComparison.OrdinalIgnoreCase))
                        return feat;
                    feat = feat.GetNextFeature() as Feature;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// A part counts as bent only if it has a SheetMetal feature and a cylindrical face whose
        /// axis is nearly perpendicular to the normal of the largest planar face. Any failure
        /// answers false.
        /// </summary>
        private static bool DetectarChapaPlegadaReal(ModelDoc2 model)
        {
            try
            {
                var part = model as PartDoc;
                if (part == null) return false;

                bool esChapaMetalNativa = false;
                Feature feat = model.FirstFeature() as Feature;
                while (feat != null)
                {
                    try
                    {
                        if (feat.GetTypeName2().Equals("SheetMetal", StringComparison.OrdinalIgnoreCase))
                        {
                            esChapaMetalNativa = true;
                            break;
                        }
                        feat = feat.GetNextFeature() as Feature;
                    }
                    catch { break; }
                }

                // Sheet metal is required first, so cylindrical faces in solid parts never count
                // as bends.
                if (!esChapaMetalNativa) return false;

                var allFaces = new List<Face2>();
                object[] bodies = part.GetBodies2((int)swBodyType_e.swAllBodies, true) as object[];
                if (bodies == null || bodies.Length == 0) return false;

                foreach (object bodyObj in bodies)
                {
                    if (!(bodyObj is Body2 body)) continue;
                    object[] faces = body.GetFaces() as object[];
                    if (faces == null) continue;
                    foreach (object faceObj in faces)
                    {
                        if (faceObj is Face2 face) allFaces.Add(face);
                    }
                }

                if (allFaces.Count == 0) return false;

                // The largest planar face is taken as the sheet face, and its normal as the sheet
                // direction.
                double[] faceNormal = null;
                double maxArea = 0.0;

                foreach (var face in allFaces)
                {
                    if (!(face.GetSurface() is Surface surf) || !surf.IsPlane()) continue;
                    double area = face.GetArea();
                    if (area > maxArea)
                    {
                        maxArea = area;
                        faceNormal = face.Normal as double[];
                    }
                }

                if (faceNormal == null || faceNormal.Length < 3) return false;

                double nx = faceNormal[0];
                double ny = faceNormal[1];
                double nz = faceNormal[2];

                // A bend's cylinder axis lies in the sheet plane, so its dot product with the
                // sheet normal is near 0, while a drilled hole's axis runs along the normal and
                // gives about 1. Faces with a radius below 1e-6 are skipped.
                foreach (var face in allFaces)
                {
                    if (!(face.GetSurface() is Surface surf) || !surf.IsCylinder()) continue;

                    double[] cylParams = surf.CylinderParams as double[];
                    if (cylParams == null || cylParams.Length < 7 || cylParams[6] < 0.000001) continue;

                    double dotProduct = Math.Abs(
                        cylParams[3] * nx +
                        cylParams[4] * ny +
                        cylParams[5] * nz);

                    // Below 0.2 means the axis is more than about 78 degrees from the normal,
                    // taking both as unit vectors. One such face is enough to call the part bent.
                    if (dotProduct < 0.2)
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ============================================================
        //  EXPORT
        // ============================================================
        private void ExportCsv()
        {
            // All three exports share ExportWithDialog and differ only in filter, extension and
            // writer. The default file name carries the document name.
            ExportWithDialog(
                "CSV - Lista de Producción (*.csv)|*.csv",
                "csv",
                "AlredexTools_ListaProduccion_" + _docName,
                ExportCsvFile);
        }

        private void ExportHtml()
        {
            ExportWithDialog(
                "HTML - Lista de Producción (*.html)|*.html",
                "html",
                "AlredexTools_ListaProduccion_" + _docName,
                ExportHtmlFile);
        }

        private void ExportExcelXml()
        {
            ExportWithDialog(
                "Excel XML 2003 (*.xml)|*.xml",
                "xml",
                "AlredexTools_ListaProduccion_" + _docName,
                ExportExcelXmlFile);
        }

        /// <summary>
        /// Writes _viewRows, the rows currently visible after searching, to a path chosen by the
        /// user. Success shows a toast and runs the optional follow-ups; a writer exception is
        /// reported and shown, and the window stays open.
        /// </summary>
        private void ExportWithDialog(string filter, string ext, string fileName, Action<string> writer)
        {
            if (_viewRows.Count == 0)
            {
                AlredexToast.Show(this, "No hay filas para exportar.", ToastType.Warning, 3000);
                return;
            }

            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = filter;
                dlg.DefaultExt = ext;
                dlg.FileName = fileName;
                // Starts in the source document's folder if it still exists; otherwise in the
                // user's Documents folder.
                dlg.InitialDirectory = ResolveExportInitialDirectory();
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                // Cancelling the dialog returns without writing anything.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    writer(dlg.FileName);
                    AlredexToast.Show(this, "Lista de Producción exportada correctamente.", ToastType.Success, 3000);
                    HandlePostExportActions(dlg.FileName);
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "ListaProduccion", "ExportWithDialog");
                    AlredexToast.Show(this, "Error al exportar: " + ex.Message, ToastType.Error, 3000);
                }
            }
        }

        /// <summary>
        /// Runs only if the file exists after writing. It can open the file in its default
        /// application and reveal it in Explorer; either step may fail silently.
        /// </summary>
        private void HandlePostExportActions(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

            if (_tglAbrirExportado != null && _tglAbrirExportado.Checked)
            {
                try
                {
                    Process.Start(filePath);
                }
                catch
                {
                }
            }

            if (_tglAbrirUbicacion != null && _tglAbrirUbicacion.Checked)
            {
                try
                {
                    // Explorer's /select, switch opens the folder with the file highlighted. The
                    // path is quoted so spaces do not split it.
                    Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
                }
                catch
                {
                }
            }
        }

        private string ResolveExportInitialDirectory()
        {
            if (!string.IsNullOrWhiteSpace(_sourceDocPath))
            {
                try
                {
                    var dir = Path.GetDirectoryName(_sourceDocPath);
                    if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                        return dir;
                }
                catch
                {
                }
            }

            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Header texts match the grid column order, so exports line up with GetRowValues and
        /// COL_QTY.
        /// </summary>
        private List<string> GetExportHeaders()
        {
            return new List<string>
            {
                "Ítem",
                "Archivo",
                "Descripción",
                "Cantidad",
                "Material",
                "Espesor (mm)",
                "Tipo",
                "Proceso",
                "Desplegado (L x A x E)",
                "Configuración",
                "Ruta"
            };
        }

        private List<string> GetRowValues(ProductionRow row)
        {
            return new List<string>
            {
                row.Item.ToString(CultureInfo.InvariantCulture),
                row.FileName,
                row.Description,
                row.Quantity.ToString(CultureInfo.InvariantCulture),
                row.Material,
                row.Thickness,
                row.Type,
                row.Process,
                row.FlatDimensions,
                row.Config,
                row.FilePath
            };
        }

        /// <summary>
        /// Item and quantity are always numeric cells. Thickness and material become numeric when
        /// the text parses as a number, for example 1.5 or a material named 304. Everything else is
        /// a string cell.
        /// </summary>
        private List<ExcelCellValue> GetExcelRowValues(ProductionRow row)
        {
            return new List<ExcelCellValue>
            {
                MakeExcelNumberCell(row.Item),
                MakeExcelStringCell(row.FileName),
                MakeExcelStringCell(row.Description),
                MakeExcelNumberCell(row.Quantity),
                MakeExcelMaterialCell(row.Material),
                MakeExcelThicknessCell(row.Thickness),
                MakeExcelStringCell(row.Type),
                MakeExcelStringCell(row.Process),
                MakeExcelStringCell(row.FlatDimensions),
                MakeExcelStringCell(row.Config),
                MakeExcelStringCell(row.FilePath)
            };
        }

        /// <summary>
        /// Writes with a semicolon separator and a UTF-8 byte order mark. Every field, header
        /// included, passes through CsvField for quoting.
        /// </summary>
        private void ExportCsvFile(string path)
        {
            char sep = ';';
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(sep.ToString(), GetExportHeaders().Select(h => CsvField(h, sep))));
            foreach (var r in _viewRows)
            {
                sb.AppendLine(string.Join(sep.ToString(), GetRowValues(r).Select(v => CsvField(v ?? "", sep))));
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// Builds a self-contained HTML page with inline CSS: a title, a line of configuration,
        /// export time and counts, then one table row per visible row. Every inserted text is
        /// HTML-encoded.
        /// </summary>
        private void ExportHtmlFile(string path)
        {
            var headers = GetExportHeaders();
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>Lista de Producción - " + HtmlEnc(_docName) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',sans-serif;background:#0e0f17;color:#e4e6f4;padding:28px;}");
            sb.AppendLine("h2{font-size:18px;margin-bottom:4px;color:#00d2d7;}");
            sb.AppendLine("p{font-size:12px;color:#6e739b;margin-bottom:20px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;font-size:12px;}");
            sb.AppendLine("th{background:#161824;color:#6e739b;padding:10px 14px;text-align:left;border-bottom:2px solid #2a2d45;white-space:nowrap;}");
            sb.AppendLine("td{padding:9px 14px;border-bottom:1px solid #1e2236;vertical-align:top;word-break:break-word;}");
            sb.AppendLine("tr:nth-child(even) td{background:#12141f;}");
            sb.AppendLine("tr:hover td{background:#1c1f30;}");
            sb.AppendLine(".asm{color:#a06ef5;}");
            sb.AppendLine(".bent{color:#7aa2f7;}");
            sb.AppendLine(".flat{color:#30c477;}");
            sb.AppendLine(".qty{text-align:center;font-weight:700;color:#00d2d7;}");
            sb.AppendLine(".footer{margin-top:24px;font-size:11px;color:#3b3f60;}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h2>Lista de Producción - " + HtmlEnc(_docName) + "</h2>");
            sb.AppendLine(string.Format("<p>Configuración: <strong>{0}</strong> · Exportado: {1:dd/MM/yyyy HH:mm} · {2} filas · {3} unidades</p>",
                HtmlEnc(_lastAnalyzedConfig), DateTime.Now, _viewRows.Count, _viewRows.Sum(r => r.Quantity)));
            sb.AppendLine("<table><thead><tr>");
            foreach (var h in headers) sb.Append("<th>" + HtmlEnc(h) + "</th>");
            sb.AppendLine("</tr></thead><tbody>");

            foreach (var r in _viewRows)
            {
                // The row class follows the grid colouring: asm for subassemblies, bent for bent
                // sheet metal, flat for flat sheet metal, none for solids.
                string cls = r.IsAssembly ? "asm" : (r.IsSheetMetal && r.IsBent) ? "bent" : r.IsSheetMetal ? "flat" : "";
                sb.Append("<tr class=\"" + cls + "\">");
                var vals = GetRowValues(r);
                for (int i = 0; i < vals.Count; i++)
                {
                    // Values are in grid column order, so index COL_QTY (3) is the quantity cell
                    // that gets the centred bold style.
                    string innerCls = i == COL_QTY ? " class=\"qty\"" : "";
                    sb.Append("<td" + innerCls + ">" + HtmlEnc(vals[i]) + "</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");
            sb.AppendLine("<div class=\"footer\">Generado por AlredexTools · " + HtmlEnc(_docName) + "</div>");
            sb.AppendLine("</body></html>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// Writes an Excel 2003 XML workbook by hand. A Resumen sheet holds document,
        /// configuration, row count and unit count, and a Produccion sheet holds a header row and
        /// one row per visible row.
        /// </summary>
        private void ExportExcelXmlFile(string path)
        {
            var headers = GetExportHeaders();
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\"?>");
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine("  <Styles>");
            sb.AppendLine("    <Style ss:ID=\"hdr\"><Font ss:Bold=\"1\"/></Style>");
            sb.AppendLine("    <Style ss:ID=\"title\"><Font ss:Bold=\"1\" ss:Size=\"12\"/></Style>");
            sb.AppendLine("  </Styles>");
            sb.AppendLine("  <Worksheet ss:Name=\"Resumen\"><Table>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"title\"><Data ss:Type=\"String\">Lista de Producción</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Documento</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(_docName) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Configuración</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(_lastAnalyzedConfig) + "</Data></Cell></Row>");
            // Counts are written as Number cells, so spreadsheets can calculate with them.
            sb.AppendLine(string.Format("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Filas</Data></Cell><Cell><Data ss:Type=\"Number\">{0}</Data></Cell></Row>", _viewRows.Count));
            sb.AppendLine(string.Format("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Unidades</Data></Cell><Cell><Data ss:Type=\"Number\">{0}</Data></Cell></Row>", _viewRows.Sum(r => r.Quantity)));
            sb.AppendLine("  </Table></Worksheet>");
            sb.AppendLine("  <Worksheet ss:Name=\"Produccion\"><Table>");
            sb.AppendLine("    <Row ss:StyleID=\"hdr\">" + string.Join("", headers.Select(h => "<Cell><Data ss:Type=\"String\">" + XmlEscape(h) + "</Data></Cell>")) + "</Row>");
            foreach (var r in _viewRows)
            {
                var values = GetExcelRowValues(r);
                // Each cell's ss:Type comes from the ExcelCellValue, String or Number, and every
                // value is escaped for XML.
                sb.AppendLine("    <Row>" + string.Join("", values.Select(v =>
                    "<Cell><Data ss:Type=\"" + v.Type + "\">" + XmlEscape(v.Value ?? "") + "</Data></Cell>")) + "</Row>");
            }
            sb.AppendLine("  </Table></Worksheet>");
            sb.AppendLine("</Workbook>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// One spreadsheet cell: Type goes straight into ss:Type, so only String and Number are
        /// produced here.
        /// </summary>
        private sealed class ExcelCellValue
        {
            public string Type { get; set; } = "String";
            public string Value { get; set; } = "";
        }

        private static ExcelCellValue MakeExcelStringCell(string value)
        {
            return new ExcelCellValue { Type = "String", Value = value ?? "" };
        }

        private static ExcelCellValue MakeExcelNumberCell(int value)
        {
            return new ExcelCellValue { Type = "Number", Value = value.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Parses the thickness with TryParseExportNumber and re-formats it with up to three
        /// decimals; 1,5 becomes Number 1.5, and an em dash stays a String.
        /// </summary>
        private static ExcelCellValue MakeExcelThicknessCell(string value)
        {
            if (TryParseExportNumber(value, out double number))
            {
                return new ExcelCellValue { Type = "Number", Value = number.ToString("0.###", CultureInfo.InvariantCulture) };
            }

            return MakeExcelStringCell(value);
        }

        private static ExcelCellValue MakeExcelMaterialCell(string value)
        {
            if (TryParseExportNumber(value, out double number))
            {
                return new ExcelCellValue { Type = "Number", Value = number.ToString("0.###", CultureInfo.InvariantCulture) };
            }

            return MakeExcelStringCell(value);
        }

        /// <summary>
        /// Replaces commas with dots before parsing with the invariant culture, so 1,5 and 1.5 both
        /// give 1.5. Blank input returns false.
        /// </summary>
        private static bool TryParseExportNumber(string value, out double number)
        {
            number = 0.0;
            if (string.IsNullOrWhiteSpace(value)) return false;

            string normalized = value.Trim().Replace(',', '.');
            return double.TryParse(
                normalized,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out number);
        }

        /// <summary>
        /// Quotes a field only when it contains the separator, a double quote or a line feed,
        /// doubling inner quotes; a;b becomes "a;b" and 12" becomes "12""".
        /// </summary>
        private static string CsvField(string value, char sep)
        {
            value = value ?? "";
            if (value.Contains(sep) || value.Contains('"') || value.Contains('\n'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        private static string HtmlEnc(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities added by the later replacements are not
        /// escaped again. A&amp;B&lt;1&gt; becomes A&amp;amp;B&amp;lt;1&amp;gt;.
        /// </summary>
        private static string XmlEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        private static Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Font = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(x, y)
            };
        }

        /// <summary>
        /// DropDownList style allows picking only, so SelectedItem is always one of the added items
        /// or null.
        /// </summary>
        private static ComboBox MakeCombo()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = FntNormal,
                BackColor = ClrCard,
                ForeColor = ClrTextPrim,
                FlatStyle = FlatStyle.Flat,
                DropDownWidth = 220
            };
        }

        private static Button MakeButton(string text, int w, int h, Color bg, Color accent)
        {
            return AlredexFormTheme.CreateActionButton(text, 0, 0, w, h, bg, accent, FntSmallBold);
        }

        /// <summary>
        /// The chip is at least 98 pixels wide (FilterHeight) or the measured text plus 24,
        /// whichever is larger. Its fill, hover and border colours are mixed from the accent with
        /// Blend.
        /// </summary>
        private static AlredexToggleChip MakeToggle(string text, bool isChecked, Color accent)
        {
            int width = Math.Max(FilterHeight, TextRenderer.MeasureText(text, FntSmall).Width + 24);
            return new AlredexToggleChip
            {
                Text = text,
                Checked = isChecked,
                Size = new Size(width, 24),
                TextColor = ClrTextPrim,
                CheckedTextColor = Color.FromArgb(236, 247, 245),
                FillColor = Color.FromArgb(12, 18, 28),
                FillHoverColor = Blend(Color.FromArgb(12, 18, 28), accent, 0.16f),
                FillCheckedColor = Blend(Color.FromArgb(12, 18, 28), accent, 0.24f),
                BorderColor = Blend(accent, ClrBorder, 0.56f),
                AccentColor = accent,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// On the first focus the hint is cleared. Clearing it fires TextChanged with the flag
        /// already false, so ApplySearchFilter runs once with an empty query.
        /// </summary>
        private void SearchBox_Enter(object sender, EventArgs e)
        {
            if (!_searchPlaceholderActive) return;
            _searchPlaceholderActive = false;
            _txtBuscar.Text = "";
            _txtBuscar.ForeColor = ClrTextPrim;
        }

        /// <summary>
        /// The hint comes back only if the box is left blank. The flag is set before the text, so
        /// that text is not searched.
        /// </summary>
        private void SearchBox_Leave(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_txtBuscar.Text)) return;
            _searchPlaceholderActive = true;
            _txtBuscar.Text = "Buscar archivo, descripción, material...";
            _txtBuscar.ForeColor = ClrSearchPlaceholder;
        }

        /// <summary>
        /// Draws a one-pixel border. Width minus one and height minus one keep the right and bottom
        /// edges inside the client area.
        /// </summary>
        private void PaintSectionPanel(object sender, PaintEventArgs e)
        {
            var panel = sender as Panel;
            if (panel == null) return;

            using (var pen = new Pen(ClrBorder))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            }
        }

        /// <summary>
        /// Fills the card and draws a one-pixel border, the same border as the section panels.
        /// </summary>
        private void PaintSummaryCard(object sender, PaintEventArgs e)
        {
            var panel = sender as Panel;
            if (panel == null) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(ClrCard))
            {
                e.Graphics.FillRectangle(brush, panel.ClientRectangle);
            }
            using (var pen = new Pen(ClrBorder))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            }
        }

        /// <summary>
        /// Linear mix, with amount clamped to 0 to 1 and channels truncated. Blend of (12, 18, 28)
        /// toward cyan (0, 210, 215) at 0.24 gives (9, 64, 72).
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            float t = Math.Max(0f, Math.Min(1f, amount));
            int r = (int)(from.R + ((to.R - from.R) * t));
            int g = (int)(from.G + ((to.G - from.G) * t));
            int b = (int)(from.B + ((to.B - from.B) * t));
            return Color.FromArgb(255, r, g, b);
        }
    }
}
