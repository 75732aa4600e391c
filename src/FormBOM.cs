/*
 * Shows a SolidWorks assembly's bill of materials in a dark WinForms dialog, lets the user edit
 * part number, description and material in the grid, writes those edits back as custom properties,
 * and exports the list to several file formats. "Generar BOM" reads the chosen configuration, mode
 * and filters on the UI thread. A BackgroundWorker then runs ExtractBom, which sends the tree walk
 * and the sheet-metal and mass queries back to the UI thread through Invoke before it builds
 * BomRow objects. Finished results land in _rows; ApplySearchFilterAndRefresh filters them into
 * _viewRows, and FillGrid draws them with each grid row tagged by its index in _rows, so editing,
 * formatting and saving find the source row even while a search hides rows. Edited cells wait in
 * _modifiedCells until BtnSave_Click writes them and appends an audit log; export always writes
 * the whole of _rows.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>
    /// Dialog bound to one assembly document for its whole lifetime: _swApp and _model are fixed at
    /// construction, while _rows and the column selection are replaced each time a BOM is
    /// generated.
    /// </summary>
    public class FormBOM : Form
    {
        // ── Datos ─────────────────────────────────────────────────────────────────
        private readonly SldWorks      _swApp;
        private readonly ModelDoc2     _model;
        private readonly string        _docName;
        private readonly string[]      _configNames;
        /// <summary>
        /// Source rows of the last successful extraction, in extraction order; grid row tags,
        /// _modifiedCells and _rowToSourceIndex all refer to rows by their position in this list.
        /// </summary>
        private List<BomRow> _rows = new List<BomRow>();
        /// <summary>
        /// Pending edits as (index in _rows, grid column) pairs; only COL_PARTNUM, COL_DESC and
        /// COL_MAT are added, and a pair is removed again when the cell is typed back to its
        /// original value. Keying by source index keeps an edit attached to its row while the
        /// search filter hides or shifts grid rows.
        /// </summary>
        private readonly HashSet<(int rowIdx, int colIdx)> _modifiedCells = new HashSet<(int, int)>();
        /// <summary>
        /// Set while the background extraction runs; RunExtraction ignores repeat clicks and the
        /// search and status refreshes return early, so the grid is not redrawn from a
        /// half-replaced _rows.
        /// </summary>
        private bool _computing;
        /// <summary>
        /// Raised while FillGrid repopulates the grid so that value changes caused by adding rows
        /// are not recorded as user edits.
        /// </summary>
        private bool _suppressCellChange;

        // Propiedades custom disponibles en todo el BOM (para el selector de columnas)
        private List<string> _allCustomPropNames = new List<string>();
        // Columnas extra que el usuario eligió mostrar
        private List<string> _selectedExtraColumns = new List<string>();
        /// <summary>
        /// Subset of _rows that passes the current search term, in the same order; FillGrid draws
        /// it and the status line reports its counts as the filtered totals.
        /// </summary>
        private readonly List<BomRow> _viewRows = new List<BomRow>();
        /// <summary>
        /// Reverse lookup from a row object to its position in _rows, rebuilt after each
        /// extraction; FillGrid stores that position in each grid row's Tag and skips any row it
        /// cannot find here.
        /// </summary>
        private readonly Dictionary<BomRow, int> _rowToSourceIndex = new Dictionary<BomRow, int>();
        /// <summary>
        /// Search text after accent stripping and lower-casing; empty means no filter.
        /// Grid_CellFormatting also reads it to shade matching cells.
        /// </summary>
        private string _searchTermNormalized = "";

        // Índices de columnas fijas
        private const int COL_ITEM    = 0;
        /// <summary>
        /// These indexes must match the order of the definitions in BuildGridColumns and of the
        /// values built in FillGrid and GetRowValues; custom-property columns are appended from
        /// COL_FIXED onward, so inserting a fixed column means shifting every constant after it.
        /// </summary>
        private const int COL_PARTNUM = 1;
        private const int COL_DESC    = 2;
        private const int COL_MAT     = 3;
        private const int COL_QTY     = 4;
        private const int COL_TIPO    = 5;
        private const int COL_THICK   = 6;
        private const int COL_WEIGHT  = 7;
        private const int COL_COST    = 8;
        private const int COL_FILE    = 9;
        private const int COL_CFG     = 10;
        private const int COL_PATH    = 11;
        // Las columnas extra empiezan en COL_FIXED
        private const int COL_FIXED   = 12;

        // Tipo de BOM activo (para formateo)
        private BomType _currentBomType = BomType.TopLevel;

        // ── UI ────────────────────────────────────────────────────────────────────
        private ComboBox  _cbConfig;
        private ComboBox  _cbBomType;
        private CheckBox  _chkGroup, _chkHideSuppressed, _chkHideVirtual;
        private Button    _btnRefresh, _btnExport, _btnColumns, _btnSave;
        private Label     _lblStatus;
        private TextBox   _txtSearch;
        private Button    _btnClearSearch;
        private DataGridView _grid;

        // ── Paleta ────────────────────────────────────────────────────────────────
        private static readonly Color ClrBg        = Color.FromArgb(14,  15,  23);
        private static readonly Color ClrCard      = Color.FromArgb(20,  22,  36);
        private static readonly Color ClrCard2     = Color.FromArgb(17,  19,  30);
        private static readonly Color ClrBorder    = Color.FromArgb(32,  35,  54);
        private static readonly Color ClrCyan      = Color.FromArgb(0,   210, 215);
        private static readonly Color ClrGreen     = Color.FromArgb(48,  196, 119);
        private static readonly Color ClrAmber     = Color.FromArgb(255, 193, 37);
        private static readonly Color ClrRed       = Color.FromArgb(232, 78,  78);
        private static readonly Color ClrBlue      = Color.FromArgb(122, 162, 247);
        private static readonly Color ClrViolet    = Color.FromArgb(160, 110, 255);
        private static readonly Color ClrTextPrim  = Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec   = Color.FromArgb(110, 115, 155);

        private static readonly Font FntTitle  = new Font("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Font FntSub    = new Font("Segoe UI", 8.5f);
        private static readonly Font FntNormal = new Font("Segoe UI", 9f);
        private static readonly Font FntSmall  = new Font("Segoe UI", 8f);
        private static readonly Font FntSmallB = new Font("Segoe UI", 8f, FontStyle.Bold);
        private static readonly Font FntIcon   = new Font("Segoe UI Symbol", 22f);
        /// <summary>
        /// Client width in pixels that the header, options panel and bottom separator are sized to;
        /// MX is the left margin shared by the left-hand controls.
        /// </summary>
        private const int W  = 960;
        private const int MX = 16;

        // ── Constructor ───────────────────────────────────────────────────────────
        public FormBOM(SldWorks swApp)
        {
            // The constructor refuses to build the dialog unless the active document is an
            // assembly, so later methods can treat _model as an IAssemblyDoc.
            _swApp     = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _model     = _swApp.ActiveDoc as ModelDoc2;
            if (_model == null)
                throw new InvalidOperationException("No hay ningún documento activo.");
            if (!(_model is IAssemblyDoc))
                throw new InvalidOperationException(
                    "BOM Avanzado solo está disponible para Ensamblajes (.SLDASM).");

            // The file name without folder or extension becomes the title drawn by PaintHeader,
            // e.g. a path ending in Frame.SLDASM gives "Frame"; the title and literal fallbacks
            // apply only when the path call returns null.
            _docName = Path.GetFileNameWithoutExtension(_model.GetPathName())
                               ?? _model.GetTitle() ?? "Ensamblaje";

            // Configuration names arrive as an object array; null entries are dropped, and an
            // assembly that reports none still gets a single "Default" entry, so _configNames[0]
            // is valid wherever it is used as a fallback.
            var cfgs = _model.GetConfigurationNames() as object[];
            var list = new List<string>();
            if (cfgs != null) foreach (var c in cfgs) if (c != null) list.Add(c.ToString());
            if (list.Count == 0) list.Add("Default");
            _configNames = list.ToArray();

            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);

            // Seleccionar la configuración activa
            var activeCfg = (_model.GetActiveConfiguration() as Configuration)?.Name ?? _configNames[0];
            // Preselects the configuration that is active in SolidWorks, or the first entry when
            // its name is not in the list. The combo has no change handler, so this does not start
            // an extraction.
            int idx = Array.IndexOf(_configNames, activeCfg);
            _cbConfig.SelectedIndex = idx >= 0 ? idx : 0;
        }

        // ── Construcción de UI ────────────────────────────────────────────────────
        private void BuildUI()
        {
            // The window has a fixed border and no maximize or minimize box, which keeps the
            // absolute control positions below valid; TopMost keeps it above the SolidWorks
            // window.
            Text            = "BOM Avanzado - AlredexTools";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            TopMost         = true;
            BackColor       = ClrBg;
            Font            = FntNormal;
            ClientSize      = new Size(W, 686);

            // ── Header ────────────────────────────────────────────────────────────
            var header = new Panel { Location=new Point(0,0), Size=new Size(W,70), BackColor=Color.FromArgb(COL_CFG,COL_PATH,18) };
            header.Paint += PaintHeader;
            Controls.Add(header);

            // ── Panel de opciones (fila 1 = configuración/tipo BOM + generar, fila 2 = filtros + búsqueda) ──
            var opts = new Panel { Location=new Point(0,70), Size=new Size(W,92), BackColor=Color.FromArgb(COL_FIXED,13,20) };
            // Draws border lines at the top edge, at y = 46 between the two option rows, and at
            // the bottom edge of the options panel.
            opts.Paint += (s,e) => { using (var p=new Pen(ClrBorder)){ e.Graphics.DrawLine(p,0,0,opts.Width,0); e.Graphics.DrawLine(p,0,46,opts.Width,46); e.Graphics.DrawLine(p,0,opts.Height-1,opts.Width,opts.Height-1); } };
            Controls.Add(opts);

            opts.Controls.Add(MakeLabel("Configuración:", MX, 14));
            // Items are added in _configNames order, so the combo's SelectedIndex is also an index
            // into that array, as the constructor relies on.
            _cbConfig = MakeCombo(120, 9, 200); foreach (var cfg in _configNames) _cbConfig.Items.Add(cfg);
            opts.Controls.Add(_cbConfig);

            // ── Tipo de BOM ───────────────────────────────────────────────────────
            opts.Controls.Add(MakeLabel("Tipo BOM:", 332, 14));
            _cbBomType = MakeCombo(406, 9, 180);
            // The item order must line up with the BomType values, because RunExtraction casts
            // SelectedIndex straight to BomType and CbBomType_Changed treats index 2 as the
            // indented mode.
            _cbBomType.Items.AddRange(new object[] {
                "Solo nivel superior",
                "Todos los niveles (plano)",
                "Indentado con jerarquía",
                "Solo piezas finales",
            });
            _cbBomType.SelectedIndex = 0;
            _cbBomType.SelectedIndexChanged += CbBomType_Changed;
            opts.Controls.Add(_cbBomType);

            // Botón generar
            _btnRefresh = MakeBtn("↻ Generar BOM", 606, 9, 118, 28, ClrCard, ClrCyan);
            // Generation runs only on this click; changing configuration, BOM type or the
            // checkboxes takes effect at the next click.
            _btnRefresh.Click += (s, e) => RunExtraction();
            opts.Controls.Add(_btnRefresh);

            // Botón columnas
            _btnColumns = MakeBtn("⚙ Columnas...", 732, 9, 100, 28, ClrCard, ClrViolet);
            // Columns, export and save start disabled; the extraction's completion handler enables
            // them once there are rows, custom property names or edits.
            _btnColumns.Enabled = false;
            _btnColumns.Click += BtnColumns_Click;
            opts.Controls.Add(_btnColumns);

            _btnExport = MakeBtn("↓ Exportar", 840, 9, 88, 28, ClrCard, ClrGreen);
            _btnExport.Enabled = false;
            _btnExport.Click  += BtnExport_Click;
            opts.Controls.Add(_btnExport);

            // ── Opciones de filtro (segunda fila, debajo de los botones) ──────────
            _chkGroup           = MakeChk("Agrupar iguales",              MX, 54, true);
            // All three filter checkboxes start checked, so by default suppressed, BOM-excluded
            // and virtual components are hidden and identical files are grouped.
            _chkHideSuppressed  = MakeChk("Ocultar suprimidos/excluidos", 194, 54, true);
            _chkHideVirtual     = MakeChk("Ocultar virtuales",             412, 54, true);
            opts.Controls.Add(_chkGroup);
            opts.Controls.Add(_chkHideSuppressed);
            opts.Controls.Add(_chkHideVirtual);

            // ── Buscador ──────────────────────────────────────────────────────────
            opts.Controls.Add(MakeLabel("Buscar:", 556, 58));
            _txtSearch = MakeSearchBox(606, 52, 210);
            // Filtering is live: each keystroke re-filters the rows already extracted without
            // calling SolidWorks. The Limpiar button sets the text to empty, which fires this same
            // handler.
            _txtSearch.TextChanged += (s, e) => ApplySearchFilterAndRefresh();
            opts.Controls.Add(_txtSearch);
            _btnClearSearch = MakeBtn("Limpiar", 824, 52, 120, 24, ClrCard, ClrTextSec);
            _btnClearSearch.Click += (s, e) => _txtSearch.Text = "";
            opts.Controls.Add(_btnClearSearch);

            var ttip = new ToolTip();
            ttip.SetToolTip(_chkGroup,
                "Combina instancias del mismo archivo en una fila, sumando la cantidad.");
            ttip.SetToolTip(_chkHideVirtual,
                "Los componentes virtuales se crean dentro del ensamblaje y no tienen archivo propio.");
            ttip.SetToolTip(_btnColumns,
                "Elegir qué propiedades custom adicionales mostrar como columnas.\n" +
                "Disponible tras generar el BOM.");
            ttip.SetToolTip(_txtSearch,
                "Filtra en vivo por N° pieza, descripción, material, archivo, ruta y propiedades custom.");
            ttip.SetToolTip(_btnClearSearch, "Quita el filtro de búsqueda.");

            // ── Estado ────────────────────────────────────────────────────────────
            _lblStatus = new Label
            {
                Text      = "Selecciona la configuración y el tipo de BOM, luego pulsa «Generar BOM».",
                Font      = FntSmall, ForeColor = ClrTextSec, BackColor = Color.Transparent, AutoSize = true,
                Location  = new Point(MX, 170)
            };
            Controls.Add(_lblStatus);

            // ── Grid ──────────────────────────────────────────────────────────────
            _grid = new DataGridView
            {
                Location             = new Point(16, 190),
                Size                 = new Size(928, 440),
                BackgroundColor      = ClrCard2,
                GridColor            = ClrBorder,
                BorderStyle          = BorderStyle.None,
                RowHeadersVisible    = false,
                AllowUserToAddRows   = false,
                AllowUserToDeleteRows= false,
                ReadOnly             = false,
                SelectionMode        = DataGridViewSelectionMode.FullRowSelect,
                ScrollBars           = ScrollBars.Both,
                Font                 = FntSmall,
                AutoSizeColumnsMode  = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode     = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight  = 36,
                ClipboardCopyMode    = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText,
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor   = ClrCard;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor   = ClrTextSec;
            _grid.ColumnHeadersDefaultCellStyle.Font        = FntSmallB;
            _grid.DefaultCellStyle.BackColor                = ClrCard2;
            _grid.DefaultCellStyle.ForeColor                = ClrTextPrim;
            _grid.DefaultCellStyle.Font                     = FntSmall;
            _grid.DefaultCellStyle.WrapMode                 = DataGridViewTriState.True;
            _grid.DefaultCellStyle.SelectionBackColor       = Color.FromArgb(28,32,52);
            _grid.DefaultCellStyle.SelectionForeColor       = ClrTextPrim;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18,20,32);
            _grid.AlternatingRowsDefaultCellStyle.WrapMode  = DataGridViewTriState.True;
            _grid.EnableHeadersVisualStyles                 = false;
            _grid.ColumnHeadersBorderStyle                  = DataGridViewHeaderBorderStyle.Single;
            _grid.CellValueChanged                         += Grid_CellValueChanged;
            _grid.CellFormatting                           += Grid_CellFormatting;
            // Committing as soon as the current cell becomes dirty makes CellValueChanged run
            // while the user is still in the cell, so the save counter and amber marking update
            // without waiting for the cell to be left.
            _grid.CurrentCellDirtyStateChanged             += (s, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

            // Fixed columns are created once here; RebuildExtraColumns later trims and appends
            // only the columns after COL_FIXED.
            BuildGridColumns();
            Controls.Add(_grid);
            Controls.Add(new Panel { Location = new Point(0, 638), Size = new Size(W, 1), BackColor = ClrBorder });
            // The count in the caption is the number of distinct edited rows;
            // UpdateSaveButtonState rewrites it and enables the button when it is above zero.
            _btnSave = MakeBtn("💾 Guardar en SW  (0)", MX, 646, 180, 28,
                               Color.FromArgb(20,18,8), ClrAmber);
            _btnSave.Enabled = false;
            _btnSave.Click += BtnSave_Click;
            Controls.Add(_btnSave);

            var lblTip = new Label
            {
                Text      = "✎ Nº Pieza, Descripción y Material son editables directamente en la tabla",
                Font      = FntSmall, ForeColor = Color.FromArgb(75, ClrAmber.R, ClrAmber.G, ClrAmber.B),
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(206, 651)
            };
            Controls.Add(lblTip);

            var bClose = MakeBtn("Cerrar", 854, 646, 90, 28, ClrCard, ClrTextSec);
            bClose.Click += (s, e) => Close();
            Controls.Add(bClose);
        }

        /// <summary>
        /// Creates the twelve fixed text columns in the order the COL_ constants assume. The width
        /// values become FillWeight, so in Fill mode they set each column's relative share of the
        /// grid width rather than pixels: "Ruta completa" at 200 gets about five times the share of
        /// "#" at 38.
        /// </summary>
        private void BuildGridColumns()
        {
            _grid.Columns.Clear();
            // Columnas: (header, ancho, readonly)
            var defs = new[]
            {
                ("#",            38,  true),
                ("N° Pieza",    115,  false),
                ("Descripción", 175,  false),
                ("Material",    105,  false),
                ("Cant.",        40,  true),
                ("Tipo",         64,  true),
                ("Espesor",      68,  true),
                ("Peso",         72,  true),
                ("Costo/kg",     75,  true),
                ("Archivo",     138,  true),
                ("Config.",      84,  true),
                ("Ruta completa",200,  true),
            };
            // Sorting is disabled on every column, which keeps grid order equal to _viewRows
            // order; the ro flag leaves only N° Pieza, Descripción and Material editable.
            foreach (var (hdr, w, ro) in defs)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    HeaderText = hdr,
                    ReadOnly   = ro,
                    FillWeight = (float)w,
                    SortMode   = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { WrapMode = DataGridViewTriState.True },
                };
                // Editable columns get an amber header to match the amber tip text and the amber
                // styling of modified cells.
                if (!ro) col.HeaderCell.Style.ForeColor = ClrAmber;
                _grid.Columns.Add(col);
            }
        }

        // Añadir columnas dinámicas de propiedades custom seleccionadas
        private void RebuildExtraColumns()
        {
            // Eliminar columnas extra previas
            while (_grid.Columns.Count > COL_FIXED)
                _grid.Columns.RemoveAt(_grid.Columns.Count - 1);

            // After trimming back to the fixed columns, one read-only column is appended per
            // selected property name, in selection order; FillGrid and GetRowValues append their
            // values in that same order.
            foreach (var propName in _selectedExtraColumns)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    HeaderText = propName,
                    ReadOnly   = true,
                    FillWeight = 120,
                    SortMode   = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { WrapMode = DataGridViewTriState.True },
                };
                _grid.Columns.Add(col);
            }
        }

        // ── Header ────────────────────────────────────────────────────────────────
        private void PaintHeader(object sender, PaintEventArgs e)
        {
            var pnl = sender as Panel;
            Rectangle r = pnl?.ClientRectangle ?? Rectangle.Empty;
            // Falls back to a generic title when the document name is blank, which is the case for
            // an assembly whose path is empty.
            string t   = string.IsNullOrWhiteSpace(_docName) ? "BOM Avanzado" : _docName;
            AlredexFormTheme.PaintHeader(e.Graphics, r, t);
        }

        // ── Cambio de tipo de BOM ─────────────────────────────────────────────────
        private void CbBomType_Changed(object sender, EventArgs e)
        {
            // Indentado: agrupar no tiene sentido (cada nivel es una instancia)
            bool isIndented = _cbBomType.SelectedIndex == 2;
            // Disabling and unchecking Agrupar in the indented mode keeps the checkbox in line
            // with ExtractBom, which ignores grouping for Indented anyway.
            _chkGroup.Enabled = !isIndented;
            if (isIndented) _chkGroup.Checked = false;
        }

        // ── Extracción BOM ────────────────────────────────────────────────────────
        private void RunExtraction()
        {
            // Re-entry guard for the button while a worker is still running.
            if (_computing) return;

            // Regenerating replaces _rows, which would leave the indexes in _modifiedCells
            // pointing at the wrong rows, so unsaved edits are either dropped here with the
            // counter reset, or the regeneration is cancelled.
            if (_modifiedCells.Count > 0)
            {
                var choice = MessageBox.Show(
                    "Hay cambios sin guardar en SolidWorks.\n¿Descartar los cambios y regenerar el BOM?",
                    "Cambios sin guardar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (choice == DialogResult.No) return;
                _modifiedCells.Clear();
                _btnSave.Enabled = false;
                _btnSave.Text    = "💾 Guardar en SW  (0)";
            }

            // Controls that read or write _rows stay disabled for the whole run; when the worker
            // reports an error, only the Refresh button is turned back on.
            _computing = true;
            _btnRefresh.Enabled = false;
            _btnExport.Enabled  = false;
            _btnColumns.Enabled = false;
            _btnSave.Enabled    = false;
            _lblStatus.Text     = "Extrayendo componentes...";
            _lblStatus.ForeColor = ClrCyan;
            _grid.Rows.Clear();

            // All UI values are read here on the UI thread and captured by the worker lambda.
            // _currentBomType changes now, so grid formatting follows the mode of the run in
            // progress.
            string cfg = _cbConfig.SelectedItem?.ToString() ?? _configNames[0];
            BomType bomType    = (BomType)_cbBomType.SelectedIndex;
            bool    group      = _chkGroup.Checked;
            bool    hideSupp   = _chkHideSuppressed.Checked;
            bool    hideVirtual= _chkHideVirtual.Checked;
            _currentBomType    = bomType;

            // ExtractBom sends its tree walk and per-file queries back to the UI thread with
            // Invoke, so the worker mainly carries the row building and grouping that follow.
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                e.Result = ExtractBom(cfg, bomType, group, hideSupp, hideVirtual);
            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                // _computing is cleared first so that ApplySearchFilterAndRefresh and
                // RefreshStatusForCurrentView, which return early while it is set, actually run
                // below.
                _computing = false;
                _btnRefresh.Enabled = true;

                // On failure the grid has already been cleared and _rows still holds the previous
                // result; export, columns and save remain disabled until a later run succeeds.
                if (e.Error != null)
                {
                    _lblStatus.Text      = "Error: " + e.Error.Message;
                    _lblStatus.ForeColor = ClrRed;
                    return;
                }

                // A null or mistyped result becomes an empty list, which later yields the "Sin
                // datos" status and a disabled export. The index map must be rebuilt before any
                // grid fill, because FillGrid skips rows it cannot find in it.
                _rows = e.Result as List<BomRow> ?? new List<BomRow>();
                RebuildSourceIndexMap();

                // Detectar propiedades custom disponibles en todos los componentes
                // Excluidas: nombres estándar y nombres de dato nativo que SW confunde
                // con propiedades custom (ej. "Weight" en piezas de lámina)
                var _excludedFromSelector = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "material","materiales","mat",
                    "plegado","plegada","espesor","thickness","grosor","thk","esp",
                    // Peso:
                    "peso","weight","masa","mass","kg",
                    // Costo/precio:
                    "costo","costo/kg","costo_kg","costokg","costo por kg",
                    "precio","precio/kg","precio_kg","precio por kg","cost","cost/kg","price",
                };
                // Union of every custom property name across all rows, deduplicated
                // case-insensitively with the first spelling kept, minus names already covered by
                // fixed columns, sorted with the default string comparer; this is the list the
                // column selector offers.
                _allCustomPropNames = _rows
                    .SelectMany(row => row.AllProps.Keys)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(k => !_excludedFromSelector.Contains(k))
                    .OrderBy(k => k)
                    .ToList();

                // Re-seleccionar columnas ya elegidas que sigan disponibles
                _selectedExtraColumns = _selectedExtraColumns
                    .Where(c => _allCustomPropNames.Contains(c, StringComparer.OrdinalIgnoreCase))
                    .ToList();

                // Selected columns that no longer exist were dropped just above, so the rebuilt
                // columns match what FillGrid writes for each row.
                RebuildExtraColumns();
                ApplySearchFilterAndRefresh();
                _btnExport.Enabled  = _rows.Count > 0;
                _btnColumns.Enabled = _allCustomPropNames.Count > 0;
                UpdateSaveButtonState();
            };
            // Starts the worker and returns at once; the completion handler runs back on the UI
            // thread.
            bw.RunWorkerAsync();
        }

                /// <summary>
                /// Builds the BomRow list in two phases. Inside one Invoke on the UI thread, it
                /// switches the assembly to the requested configuration, gathers (component, level,
                /// item number) tuples with the collector for the chosen mode, and caches
                /// sheet-metal flags, thickness and mass per file path. Outside Invoke, it turns
                /// the tuples into rows: one row per (path, referenced configuration) group with
                /// Quantity set to the instance count, or one row per tuple that keeps its level
                /// and dotted number. It then numbers all rows.
                /// </summary>
                private List<BomRow> ExtractBom(string asmConfig, BomType bomType,
            bool group, bool hideSupp, bool hideVirtual)
        {
            // Collected instances in tree order: the component, its depth (non-zero only in the
            // indented mode) and its dotted item number (empty except in the indented mode).
            var raw = new List<(IComponent2 comp, int level, string item)>();
            // Per-file caches keyed case-insensitively by full path; each is filled once per file
            // inside Invoke and applied to every row of that file by ApplyNativeData.
            var sheetMetalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bentSheetMetalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var thicknessByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var weightByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Invoke blocks the worker until this delegate finishes on the UI thread, so raw and
            // the caches are complete when the code after it reads them; an exception inside is
            // rethrown to the worker and reaches the completion handler as e.Error.
            Invoke(new Action(() =>
            {
                // Showing a different configuration changes the model's active configuration in
                // SolidWorks, and that change remains after the BOM is built; suppression states
                // read by the collectors are those of the requested configuration.
                string active = (_model.GetActiveConfiguration() as Configuration)?.Name ?? "";
                if (!string.Equals(active, asmConfig, StringComparison.OrdinalIgnoreCase))
                    _model.ShowConfiguration2(asmConfig);

                var asm = _model as IAssemblyDoc;
                if (asm == null) return;

                // An empty tree leaves raw empty, and the method then returns an empty list.
                var topNodes = GetTopLevelNodesInTreeOrder(_model);
                if (topNodes.Count == 0) return;

                switch (bomType)
                {
                    case BomType.TopLevel:
                        CollectFlat(topNodes, raw, hideSupp, hideVirtual, false);
                        break;
                    case BomType.AllLevelsFlat:
                        CollectAllLevelsFlat(topNodes, raw, hideSupp, hideVirtual);
                        break;
                    case BomType.Indented:
                        CollectIndented(topNodes, raw, "", 0, hideSupp, hideVirtual);
                        break;
                    case BomType.PartsOnly:
                        CollectPartsOnly(topNodes, raw, hideSupp, hideVirtual);
                        break;
                }

                // processed makes the per-file work run once per path even when the file appears
                // many times; components with no path are skipped, so virtual parts get no
                // thickness or weight from this loop.
                var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in raw)
                {
                    var c = item.comp;
                    string path = "";
                    try { path = c.GetPathName() ?? ""; } catch { }
                    if (string.IsNullOrWhiteSpace(path) || processed.Contains(path)) continue;
                    processed.Add(path);

                    try
                    {
                        // Assemblies and virtual components get no cached data. A failure in any
                        // call for one file is swallowed and the loop moves on to the next file.
                        bool isAsm = c.GetModelDoc2() is IAssemblyDoc;
                        bool isVirt = false; try { isVirt = c.IsVirtual; } catch { }
                        if (isAsm || isVirt) continue;

                        // The flags come from the part's own feature tree and geometry; thickness
                        // is read only for files recognised as sheet metal.
                        ClasificarChapa(c, out bool isMP, out bool isBent);
                        if (isMP) sheetMetalPaths.Add(path);
                        if (isBent) bentSheetMetalPaths.Add(path);

                        var doc = c.GetModelDoc2() as ModelDoc2;
                        if (doc == null) continue;

                        if (isMP)
                        {
                            double th = GetNativeThickness(doc);
                            if (th > 0) thicknessByPath[path] = string.Format("{0:0.##} mm", th);
                        }

                        try
                        {
                            // Mass comes from the referenced document and is formatted with up to
                            // three decimals, e.g. 1.23456 becomes "1.235 kg", with the decimal
                            // separator of the current culture. A zero mass caches nothing, so the
                            // weight BuildRow found in custom properties stays.
                            var mp = doc.Extension.CreateMassProperty() as IMassProperty;
                            if (mp != null)
                            {
                                double kg = mp.Mass; // SW devuelve kg
                                if (kg > 0) weightByPath[path] = string.Format("{0:0.###} kg", kg);
                            }
                        }
                        catch { }
                    }
                    catch { }
                }
            }));

            List<BomRow> result;
            // Grouping is skipped for the indented mode even when the flag is set, because merged
            // instances would lose their hierarchical position.
            if (group && bomType != BomType.Indented)
            {
                // The group key is the upper-cased path plus the referenced configuration. Three
                // instances of Bracket.SLDPRT in "Default" give one row with Quantity 3, while one
                // more in "Long" gives a separate row. Components without a path are keyed by
                // their instance name instead.
                result = raw
                    .GroupBy(x =>
                    {
                        string path = ""; string cfg2 = ""; string name = "";
                        try { path = x.comp.GetPathName() ?? ""; } catch { }
                        try { cfg2 = x.comp.ReferencedConfiguration ?? ""; } catch { }
                        try { name = x.comp.Name2 ?? ""; } catch { }
                        if (string.IsNullOrWhiteSpace(path))
                            return "__VIRTUAL__|" + (name ?? "").ToUpperInvariant();
                        return path.ToUpperInvariant() + "|" + cfg2.ToUpperInvariant();
                    })
                    .Select(g =>
                    {
                        // The first instance in tree order stands for the group and supplies its
                        // configuration, virtual flag and document; GroupBy keeps groups in order
                        // of first occurrence.
                        var best = g.First();
                        string path = ""; string cfg2 = "";
                        ModelDoc2 doc = null;
                        try { path = best.comp.GetPathName(); cfg2 = best.comp.ReferencedConfiguration; doc = best.comp.GetModelDoc2() as ModelDoc2; } catch { }
                        bool isVirt = false; try { isVirt = best.comp.IsVirtual; } catch { }
                        bool isAsm = doc is IAssemblyDoc;
                        var row = BuildRow(path, cfg2, doc, isVirt, isAsm);
                        row.Quantity = g.Count();
                        ApplyNativeData(row, path, sheetMetalPaths, bentSheetMetalPaths, thicknessByPath, weightByPath);
                        return row;
                    }).ToList();
            }
            else
            {
                // Without grouping, each instance becomes its own row; Quantity is not set here,
                // and Level and ItemNumber carry the indented position used by FillGrid and the
                // exports.
                result = raw.Select(x =>
                {
                    var c = x.comp;
                    string path = "", compCfg = "";
                    ModelDoc2 doc = null;
                    try { path = c.GetPathName(); compCfg = c.ReferencedConfiguration; doc = c.GetModelDoc2() as ModelDoc2; } catch { }
                    bool isVirt = false; try { isVirt = c.IsVirtual; } catch { }
                    bool isAsm = doc is IAssemblyDoc;
                    var row = BuildRow(path, compCfg, doc, isVirt, isAsm);
                    row.Level = x.level;
                    row.ItemNumber = x.item;
                    ApplyNativeData(row, path, sheetMetalPaths, bentSheetMetalPaths, thicknessByPath, weightByPath);
                    return row;
                }).ToList();
            }

            // Item is a 1-based running number. ItemNumber keeps the dotted number from
            // CollectIndented and otherwise falls back to the same running number, e.g. row 4 of a
            // flat list gets Item 4 and ItemNumber "4".
            for (int i = 0; i < result.Count; i++) { result[i].Item = i + 1; if (string.IsNullOrEmpty(result[i].ItemNumber)) result[i].ItemNumber = (i + 1).ToString(); }
            return result;
        }

                /// <summary>
                /// Lays the cached native data over a row built from custom properties: a measured
                /// thickness or weight replaces any property value BuildRow put there, while rows
                /// without a path keep theirs.
                /// </summary>
                private static void ApplyNativeData(BomRow row, string path,
            HashSet<string> sheetMetalPaths, HashSet<string> bentSheetMetalPaths,
            Dictionary<string,string> thicknessByPath, Dictionary<string,string> weightByPath)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            row.IsSheetMetal     = sheetMetalPaths.Contains(path);
            row.IsSheetMetalBent = bentSheetMetalPaths.Contains(path);
            if (thicknessByPath.TryGetValue(path, out string th)) row.Thickness = th;
            if (weightByPath.TryGetValue(path, out string wt))   row.Weight    = wt;
        }

        // ── Árbol de componentes ───────────────────────────────────────────────────
        private sealed class ComponentTreeNode
        {
            /// <summary>
            /// The SolidWorks component instance this node stands for; Children holds its
            /// sub-components in display order.
            /// </summary>
            public IComponent2 Comp { get; set; }
            public List<ComponentTreeNode> Children { get; } = new List<ComponentTreeNode>();
        }

        /// <summary>
        /// Both sources produce the same node shape, so the collectors work the same whichever one
        /// supplied the tree.
        /// </summary>
        private static List<ComponentTreeNode> GetTopLevelNodesInTreeOrder(ModelDoc2 doc)
        {
            var topNodes = new List<ComponentTreeNode>();
            if (doc == null) return topNodes;

            // Fuente principal: recorrido del árbol visual/FeatureManager,
            // que sí preserva el orden mostrado por SolidWorks.
            if (TryBuildComponentTreeFromVisual(doc, topNodes) && topNodes.Count > 0)
                return topNodes;

            // Fallback robusto: en algunos ensamblajes (p. ej. extraídos por lote)
            // el árbol visual devuelve 0 componentes pese a existir instancias reales.
            // En ese caso, derivamos la jerarquía desde Featurelist en orden nativo.
            BuildComponentTreeFromFeatureWalk(doc, topNodes);
            return topNodes;
        }

        /// <summary>
        /// Returns true only when at least one component node was created; a missing tree root or
        /// an empty walk returns false, which sends the caller to the feature-walk fallback.
        /// </summary>
        private static bool TryBuildComponentTreeFromVisual(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            ITreeControlItem root = null;
            try
            {
                var fm = doc.FeatureManager;
                if (fm != null)
                {
                    // The bottom FeatureManager pane is tried first, and the top pane only when
                    // that gives no root.
                    try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneBottom); } catch { }
                    if (root == null)
                    {
                        try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop); } catch { }
                    }
                }
            }
            catch { }

            if (root == null) return false;

            bool foundAny = false;
            // Instance keys shared by the whole traversal stop a component that is reached twice
            // from being added twice.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            TraverseVisualTreeComponents(root, 0, null, topNodes, visited, ref foundAny);
            return foundAny;
        }

        /// <summary>
        /// Walks one level of FeatureManager items under parent. A component item becomes a node
        /// under parentNode, or a top-level node when parentNode is null, and its own items are
        /// walked one depth deeper. A non-component item is entered only at depth 0 and only when
        /// ShouldTraverseRootNode accepts it; it adds no node itself, so components inside a root
        /// folder come out as top-level entries.
        /// </summary>
        private static void TraverseVisualTreeComponents(
            ITreeControlItem parent, int depth,
            ComponentTreeNode parentNode,
            List<ComponentTreeNode> topNodes,
            HashSet<string> visited,
            ref bool foundAny)
        {
            ITreeControlItem child = null;
            try { child = parent.GetFirstChild(); } catch { child = null; }

            while (child != null)
            {
                bool isComponent = false;
                IComponent2 comp = null;

                // Reading the type or the object can fail on single items; such an item is then
                // treated as a non-component.
                try { isComponent = child.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Component; } catch { }
                if (isComponent)
                {
                    try { comp = child.Object as IComponent2; } catch { comp = null; }
                    if (comp != null && !comp.IsRoot())
                    {
                        string instKey = BuildComponentInstanceKey(comp);
                        // An empty key cannot be deduplicated, so such components are always
                        // added; otherwise HashSet.Add returns false for a key already seen, and
                        // that item and its subtree are skipped.
                        if (string.IsNullOrWhiteSpace(instKey) || visited.Add(instKey))
                        {
                            var node = new ComponentTreeNode { Comp = comp };
                            if (parentNode == null) topNodes.Add(node);
                            else parentNode.Children.Add(node);

                            foundAny = true;
                            // Recursing into the component item lists its sub-components as
                            // children in the order the tree shows them.
                            TraverseVisualTreeComponents(child, depth + 1, node, topNodes, visited, ref foundAny);
                        }
                    }
                }
                else if (depth == 0 && ShouldTraverseRootNode(child))
                {
                    // Si la raíz es un contenedor intermedio, atravesamos sin crear nodo propio.
                    TraverseVisualTreeComponents(child, depth, parentNode, topNodes, visited, ref foundAny);
                }

                // If moving to the next sibling throws, this level ends with the nodes found so
                // far.
                try { child = child.GetNext(); }
                catch { break; }
            }
        }

        /// <summary>
        /// Fallback tree builder: walks the assembly's features in order, makes each feature whose
        /// specific object is a component into a top-level node, and fills its subtree from the
        /// component's own child list.
        /// </summary>
        private static void BuildComponentTreeFromFeatureWalk(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var feat = doc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    try
                    {
                        // Features that are not components give a non-component object and are
                        // skipped; an exception on one feature is swallowed so the walk continues.
                        var spec = feat.GetSpecificFeature2();
                        var comp = spec as IComponent2;
                        if (comp != null && !comp.IsRoot())
                        {
                            string instKey = BuildComponentInstanceKey(comp);
                            if (string.IsNullOrWhiteSpace(instKey) || visited.Add(instKey))
                            {
                                var node = new ComponentTreeNode { Comp = comp };
                                topNodes.Add(node);
                                BuildChildrenFallback(node, visited);
                            }
                        }
                    }
                    catch { /* continuar con el siguiente feature */ }

                    // If advancing to the next feature fails, the walk stops and keeps the nodes
                    // found so far.
                    try { feat = feat.GetNextFeature() as IFeature; }
                    catch { break; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Recursively adds the children that GetChildren reports for a component, sharing the
        /// visited set with the caller so an instance reached by two routes appears once.
        /// </summary>
        private static void BuildChildrenFallback(ComponentTreeNode parentNode, HashSet<string> visited)
        {
            if (parentNode?.Comp == null) return;

            object[] children = null;
            try { children = parentNode.Comp.GetChildren() as object[]; }
            catch { children = null; }
            if (children == null || children.Length == 0) return;

            foreach (var raw in children)
            {
                var child = raw as IComponent2;
                if (child == null || child.IsRoot()) continue;

                string instKey = BuildComponentInstanceKey(child);
                // Same rule as the visual walk: an empty key is never deduplicated, and a repeated
                // non-empty key skips that child together with its subtree.
                if (!string.IsNullOrWhiteSpace(instKey) && !visited.Add(instKey))
                    continue;

                var node = new ComponentTreeNode { Comp = child };
                parentNode.Children.Add(node);
                BuildChildrenFallback(node, visited);
            }
        }

        /// <summary>
        /// Identity of a component instance for deduplication: the select-by-ID string when
        /// available, otherwise Name2, otherwise empty, which callers treat as "do not
        /// deduplicate".
        /// </summary>
        private static string BuildComponentInstanceKey(IComponent2 comp)
        {
            if (comp == null) return string.Empty;

            try
            {
                string byId = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(byId)) return byId;
            }
            catch { }

            try
            {
                string name2 = comp.Name2;
                if (!string.IsNullOrWhiteSpace(name2)) return name2;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a non-component item at the root of the FeatureManager tree may hold
        /// components. Items with blank text are entered. Other text is trimmed and lower-cased and
        /// checked against Spanish and English names of folders such as mates, history, sensors and
        /// annotations, with accented and unaccented spellings both listed.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string text = "";
            try { text = (node.Text ?? "").Trim().ToLowerInvariant(); }
            catch { text = ""; }

            // A blank caption gives no way to tell the folder type, so the item is walked rather
            // than risk losing components.
            if (string.IsNullOrWhiteSpace(text)) return true;

            // Nodos auxiliares de la raíz que no aportan piezas al BOM
            string[] ignoredRootTokens =
            {
                "relaciones de posicion", "relaciones de posición", "mates",
                "historial", "history",
                "sensores", "sensors",
                "anotaciones", "annotations",
                "origen", "origin",
                "ecuaciones", "equations",
                "estado de visualizacion", "estado de visualización", "display state",
                "luces", "lights", "camaras", "cámaras", "cameras"
            };

            // Matching is by substring, so a caption that merely contains a token is skipped too;
            // for example a folder titled "Original parts" contains "origin".
            foreach (var token in ignoredRootTokens)
                if (text.Contains(token)) return false;

            return true;
        }

        // ── BOM plano: todos los niveles (aplanado) ───────────────────────────────
        private static void CollectAllLevelsFlat(
            List<ComponentTreeNode> nodes,
            List<(IComponent2, int, string)> result,
            bool hideSupp, bool hideVirtual)
        {
            // Depth-first with the parent before its children, so a sub-assembly row is followed
            // by its contents; level stays 0 because the flat mode shows no depth. A component
            // removed by a filter takes its whole subtree with it, since the recursion comes after
            // the filter checks.
            foreach (var node in nodes)
            {
                var comp = node?.Comp;
                if (comp == null || comp.IsRoot()) continue;

                // With hideSupp, both suppressed components and components marked excluded from
                // the BOM are dropped. IsSuppressed is read outside any try, so an exception there
                // ends the whole extraction and appears as the worker error.
                if (hideSupp && comp.IsSuppressed()) continue;
                bool excl = false; try { excl = comp.ExcludeFromBOM; } catch { }
                if (hideSupp && excl) continue;
                bool isVirt = false; try { isVirt = comp.IsVirtual; } catch { }
                if (hideVirtual && isVirt) continue;

                // Level 0 and an empty item number; ExtractBom assigns the numbering later.
                result.Add((comp, 0, ""));

                if (node.Children.Count > 0)
                    CollectAllLevelsFlat(node.Children, result, hideSupp, hideVirtual);
            }
        }

        // ── BOM plano top-level (solo sub-ensamblajes propios, sin recursión) ────
        private static void CollectFlat(
            List<ComponentTreeNode> nodes,
            List<(IComponent2, int, string)> result,
            bool hideSupp, bool hideVirtual, bool recursive)
        {
            // Same filters as the other collectors; ExtractBom passes recursive = false, so only
            // top-level nodes are added, with each sub-assembly as a single row.
            foreach (var node in nodes)
            {
                var comp = node?.Comp;
                if (comp == null || comp.IsRoot()) continue;

                if (hideSupp && comp.IsSuppressed()) continue;
                bool excl = false; try { excl = comp.ExcludeFromBOM; } catch { }
                if (hideSupp && excl) continue;
                bool isVirt = false; try { isVirt = comp.IsVirtual; } catch { }
                if (hideVirtual && isVirt) continue;

                result.Add((comp, 0, ""));

                if (recursive && node.Children.Count > 0)
                    CollectFlat(node.Children, result, hideSupp, hideVirtual, true);
            }
        }

        // ── BOM indentado con jerarquía y numeración ──────────────────────────────
        private static void CollectIndented(
            List<ComponentTreeNode> nodes,
            List<(IComponent2, int, string)> result,
            string prefix, int depth,
            bool hideSupp, bool hideVirtual)
        {
            // idx counts only components that pass the filters, so the numbering has no gaps. A
            // top-level part followed by a sub-assembly with two parts gives "1", "2", "2.1",
            // "2.2"; hiding the part renumbers the sub-assembly as "1" and its parts as "1.1" and
            // "1.2".
            int idx = 1;
            foreach (var node in nodes)
            {
                var comp = node?.Comp;
                if (comp == null || comp.IsRoot()) continue;

                if (hideSupp && comp.IsSuppressed()) continue;
                bool excl = false; try { excl = comp.ExcludeFromBOM; } catch { }
                if (hideSupp && excl) continue;
                bool isVirt = false; try { isVirt = comp.IsVirtual; } catch { }
                if (hideVirtual && isVirt) continue;

                // prefix is empty at the top level, so top-level items carry no leading dot.
                string itemNum = string.IsNullOrEmpty(prefix)
                    ? idx.ToString()
                    : prefix + "." + idx;

                result.Add((comp, depth, itemNum));

                if (node.Children.Count > 0)
                    CollectIndented(node.Children, result, itemNum, depth + 1, hideSupp, hideVirtual);

                idx++;
            }
        }

        // ── BOM solo piezas finales (hojas del árbol) ─────────────────────────────
        private static void CollectPartsOnly(
            List<ComponentTreeNode> nodes,
            List<(IComponent2, int, string)> result,
            bool hideSupp, bool hideVirtual)
        {
            // Keeps leaf parts: a component whose document is an assembly is not added, and its
            // child nodes are collected in its place, so an assembly with no child nodes adds
            // nothing.
            foreach (var node in nodes)
            {
                var comp = node?.Comp;
                if (comp == null || comp.IsRoot()) continue;

                if (hideSupp && comp.IsSuppressed()) continue;
                bool excl = false; try { excl = comp.ExcludeFromBOM; } catch { }
                if (hideSupp && excl) continue;
                bool isVirt = false; try { isVirt = comp.IsVirtual; } catch { }
                if (hideVirtual && isVirt) continue;

                // If the document cannot be read, isAsm stays false and the component is listed as
                // a part.
                bool isAsm = false;
                try { isAsm = comp.GetModelDoc2() is IAssemblyDoc; } catch { }

                if (!isAsm)
                    result.Add((comp, 0, ""));
                else if (node.Children.Count > 0)
                    CollectPartsOnly(node.Children, result, hideSupp, hideVirtual);
            }
        }

        // ── Clasificación chapa ───────────────────────────────────────────────────
        private static void ClasificarChapa(IComponent2 comp, out bool esChapa, out bool esPlegada)
        {
            // Sets esChapa when the part's feature tree has a "SheetMetal" feature, and esPlegada
            // when that part also shows a bend. A non-part component, or any failure, leaves both
            // false.
            esChapa = false; esPlegada = false;
            try
            {
                var doc  = comp.GetModelDoc2() as ModelDoc2;
                var part = doc as IPartDoc;
                if (part == null) return;

                var feat = doc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    // Stops at the first "SheetMetal" feature; if reading a feature throws, the
                    // scan ends with esChapa still false.
                    try { if (feat.GetTypeName2() == "SheetMetal") { esChapa = true; break; } feat = feat.GetNextFeature() as IFeature; }
                    catch { break; }
                }
                if (!esChapa) return;

                // Faces of every body that GetBodies2 returns are gathered into one list so both
                // geometry passes below work on the same faces.
                var faceList = new List<Face2>();
                var bodies = part.GetBodies2((int)swBodyType_e.swAllBodies, true) as object[];
                if (bodies == null) return;
                foreach (var b in bodies)
                {
                    var body = b as Body2; if (body == null) continue;
                    var faces = body.GetFaces() as object[]; if (faces == null) continue;
                    foreach (var f in faces) { var face = f as Face2; if (face != null) faceList.Add(face); }
                }

                // The largest planar face is taken as the sheet face and its normal as the sheet
                // normal; a sheet-metal part with no planar face stays flat.
                double[] normalCara = null; double maxArea = 0.0;
                foreach (var face in faceList)
                {
                    var surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsPlane()) continue;
                    double area = face.GetArea();
                    if (area > maxArea) { maxArea = area; normalCara = face.Normal as double[]; }
                }
                if (normalCara == null) return;

                // A bend appears as a cylindrical face whose axis lies in the sheet plane, that
                // is, nearly perpendicular to the sheet normal. CylinderParams is read as origin
                // (0–2), axis (3–5) and radius (6), and cylinders with a near-zero radius are
                // ignored.
                foreach (var face in faceList)
                {
                    var surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsCylinder()) continue;
                    double[] cp = surf.CylinderParams as double[];
                    if (cp == null || cp.Length < 7 || cp[6] < 0.000001) continue;
                    // For unit vectors the absolute dot product is the cosine of their angle, so
                    // below 0.2 the angle exceeds about 78 degrees. An axis (1,0,0) against a
                    // normal (0,0,1) gives 0 and marks the part bent, while a hole with axis
                    // (0,0,1) gives 1 and is ignored.
                    double dot = Math.Abs(cp[3] * normalCara[0] + cp[4] * normalCara[1] + cp[5] * normalCara[2]);
                    if (dot < 0.2) { esPlegada = true; return; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the thickness of the first "SheetMetal" feature in millimetres, or 0 when there
        /// is none, it cannot be read, or it is not positive. The API value is in metres, so 0.003
        /// becomes 3, which ExtractBom formats as "3 mm".
        /// </summary>
        private static double GetNativeThickness(ModelDoc2 doc)
        {
            try
            {
                var feat = doc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    try
                    {
                        if (feat.GetTypeName2() == "SheetMetal")
                        {
                            var sd = feat.GetDefinition() as ISheetMetalFeatureData;
                            if (sd != null && sd.Thickness > 0) return sd.Thickness * 1000.0;
                            break;
                        }
                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch { break; }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Builds a row from the file path and the document's custom properties. The file name
        /// without extension seeds PartNumber and FileName. The material assigned to a part in the
        /// given configuration comes first; configuration-specific and then general properties fill
        /// whatever is still unset. At the end the current values are copied to the Orig fields so
        /// later edits can be compared against them.
        /// </summary>
        private static BomRow BuildRow(string filePath, string compCfg,
            ModelDoc2 doc, bool isVirtual, bool isAsm)
        {
            // With no path, the row shows "[Virtual]" for virtual components and "—" otherwise,
            // and that text also becomes PartNumber.
            string fileName = string.IsNullOrWhiteSpace(filePath)
                ? (isVirtual ? "[Virtual]" : "—")
                : Path.GetFileNameWithoutExtension(filePath);

            var row = new BomRow
            {
                PartNumber = fileName,
                Config     = string.IsNullOrWhiteSpace(compCfg) ? "—" : compCfg,
                FilePath   = string.IsNullOrWhiteSpace(filePath) ? "—" : filePath,
                FileName   = fileName,
                IsVirtual  = isVirtual,
                IsAssembly = isAsm,
                CompConfig = compCfg,
                Doc        = doc,
            };

            // Without a readable document the row carries only the path-derived fields, and
            // AllProps stays empty.
            if (doc == null) return row;

            try
            {
                if (!isAsm && doc is IPartDoc pd)
                {
                    string d = "";
                    // The out parameter receives the material database name and is not used; an
                    // empty material name leaves Material to the property fallback.
                    string matName = pd.GetMaterialPropertyName2(compCfg ?? "", out d);
                    if (!string.IsNullOrWhiteSpace(matName))
                        row.Material = matName;
                }

                // Leer todas las propiedades: primero config del componente, luego generales
                foreach (string rc in new[] { compCfg ?? "", "" })
                {
                    // Both property managers are read in turn. Each field is filled only while it
                    // still holds its initial value, so a configuration property wins over a
                    // general one of the same name; when compCfg is empty, both passes read the
                    // general properties.
                    try
                    {
                        var cpm = doc.Extension.get_CustomPropertyManager(rc);
                        if (cpm == null) continue;

                        // Properties with empty values are left out by ReadAllProperties, so an
                        // empty configuration property does not hide a filled general one.
                        var allProps = ReadAllProperties(cpm);

                        // Guardar en AllProps (primera config que tenga cada propiedad)
                        foreach (var kv in allProps)
                            if (!row.AllProps.ContainsKey(kv.Key)) row.AllProps[kv.Key] = kv.Value;

                        // PartNumber
                        if (row.PartNumber == fileName)
                        {
                            // Candidates are tried in this order against a case-insensitive
                            // dictionary, and the first one with a value wins. Its candidate
                            // spelling is kept as PartNumberKey, which BtnSave_Click later writes
                            // to; the surrounding check runs this only while PartNumber still
                            // equals the file name.
                            var (pnKey, pnVal) = FindPropWithKey(allProps,
                                "partnumber","part number","part_number","numero de pieza","número de pieza",
                                "numero","número","no. pieza","no pieza","npieza","n pieza",
                                "pn","p/n","item","item number","cod","codigo","código","reference","referencia","ref");
                            if (!string.IsNullOrWhiteSpace(pnVal)) { row.PartNumber = pnVal; row.PartNumberKey = pnKey; }
                        }

                        // Description
                        if (row.Description == "—")
                        {
                            var (dKey, dVal) = FindPropWithKey(allProps,
                                "description","descripción","descripcion","desc","nombre","name");
                            if (!string.IsNullOrWhiteSpace(dVal)) { row.Description = dVal; row.DescriptionKey = dKey; }
                        }

                        // Material (fallback)
                        if (row.Material == "—")
                        {
                            // Material falls back to a property when the part had no assigned
                            // material, or when the document is an assembly.
                            string m = FindPropWithKey(allProps, "material","mat").Item2;
                            if (!string.IsNullOrWhiteSpace(m)) row.Material = m;
                        }

                        // Espesor (fallback)
                        if (row.Thickness == "—")
                        {
                            // A property named just "t" is also accepted as thickness;
                            // ApplyNativeData replaces this value when a sheet-metal thickness was
                            // measured.
                            string v = FindPropWithKey(allProps, "espesor","thickness","grosor","thk","esp","t").Item2;
                            if (!string.IsNullOrWhiteSpace(v)) row.Thickness = v;
                        }

                        // Peso (fallback)
                        if (row.Weight == "—")
                        {
                            string v = FindPropWithKey(allProps, "peso","weight","masa","mass","kg").Item2;
                            if (!string.IsNullOrWhiteSpace(v)) row.Weight = v;
                        }

                        // Costo/kg (fallback)
                        if (row.CostPerKg == "—")
                        {
                            // Per-kilogram names are listed before the bare "costo", "precio",
                            // "cost" and "price", so a dedicated per-kg property wins when both
                            // exist.
                            string v = FindPropWithKey(allProps,
                                "costo/kg","costo por kg","costo_kg","costokg",
                                "precio/kg","precio por kg","precio_kg","cost/kg","cost per kg",
                                "costo","precio","cost","price").Item2;
                            if (!string.IsNullOrWhiteSpace(v)) row.CostPerKg = v;
                        }

                        // Skips the general properties once the configuration pass has filled part
                        // number, description, material and cost; thickness and weight are not
                        // part of this test.
                        if (row.PartNumber != fileName && row.Description != "—" &&
                            row.Material   != "—" && row.CostPerKg != "—")
                            break;
                    }
                    catch { }
                }
            }
            catch { }

            // Originals are captured after every fallback, so an edit is compared with the value
            // the grid first showed.
            row.OrigPartNumber = row.PartNumber;
            row.OrigDescription = row.Description;
            row.OrigMaterial    = row.Material;
            return row;
        }

        // Lee todas las propiedades del manager como Dictionary<nombre, valor>
        private static Dictionary<string, string> ReadAllProperties(ICustomPropertyManager cpm)
        {
            // Names are compared case-insensitively, so two properties that differ only in case
            // collapse into one entry, with the later one in the returned order winning.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object namesObj = null, typesObj = null, valsObj = null, resolvedObj = null, linkToObj = null;
                // GetAll3 fills parallel arrays by reference; only the name and value arrays are
                // used here.
                cpm.GetAll3(ref namesObj, ref typesObj, ref valsObj, ref resolvedObj, ref linkToObj);
                var names    = namesObj    as object[];
                var vals     = valsObj     as object[];
                if (names == null) return result;
                for (int i = 0; i < names.Length; i++)
                {
                    string n = names[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    string v = null;
                    // The values array already holds the evaluated text, so equation-linked
                    // properties show it; the fourth array holds resolve-status codes. A property
                    // whose value is empty is left out.
                    if (vals != null && i < vals.Length) v = vals[i]?.ToString();
                    if (!string.IsNullOrWhiteSpace(v)) result[n] = v;
                }
            }
            catch { }
            return result;
        }

        // Busca la primera clave de candidatos que exista y tenga valor; devuelve (clave, valor)
        private static (string key, string value) FindPropWithKey(Dictionary<string, string> props, params string[] candidates)
        {
            // Candidates are tried in order, and the dictionary's case-insensitive comparer does
            // the matching, so a file property "Description" matches the candidate "description";
            // the returned key is the candidate's spelling. (null, null) means none matched.
            foreach (var c in candidates)
                if (props.TryGetValue(c, out var v) && !string.IsNullOrWhiteSpace(v)) return (c, v);
            return (null, null);
        }

        /// <summary>
        /// Type label by priority: virtual, then assembly, then bent sheet metal, then flat sheet
        /// metal, otherwise solid. GetRowValues, ExportHtml and ExportJson repeat this same order
        /// inline.
        /// </summary>
        private static string GetBomTypeLabel(BomRow r)
        {
            if (r.IsVirtual) return "Virtual";
            if (r.IsAssembly) return "Ensamblaje";
            if (r.IsSheetMetalBent) return "Chapa plegada";
            if (r.IsSheetMetal) return "Chapa desplegada";
            return "Sólido";
        }

        /// <summary>
        /// Must run whenever _rows is replaced, before any grid fill, since FillGrid skips rows
        /// that are missing from the map.
        /// </summary>
        private void RebuildSourceIndexMap()
        {
            _rowToSourceIndex.Clear();
            for (int i = 0; i < _rows.Count; i++)
                _rowToSourceIndex[_rows[i]] = i;
        }

        /// <summary>
        /// Maps a grid row index to a _rows index through the row's Tag; returns -1 for
        /// out-of-range rows, rows without an int tag, or a tag beyond the current _rows.
        /// </summary>
        private int GetSourceIndexFromGridRow(int gridRowIndex)
        {
            if (gridRowIndex < 0 || gridRowIndex >= _grid.Rows.Count) return -1;
            var tag = _grid.Rows[gridRowIndex].Tag;
            if (tag is int idx && idx >= 0 && idx < _rows.Count) return idx;
            return -1;
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks, lower-cases invariantly, recomposes and
        /// trims. "  Descripción " becomes "descripcion" and "ÑANDÚ" becomes "nandu", so a term
        /// typed without accents still matches accented text.
        /// </summary>
        private static string NormalizeSearchTerm(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            // Quita acentos y normaliza minusculas para una busqueda mas tolerante.
            string normalized = value.Normalize(NormalizationForm.FormD);
            var buffer = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc == UnicodeCategory.NonSpacingMark) continue;
                buffer.Append(char.ToLowerInvariant(ch));
            }
            return buffer.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        private static bool ContainsNormalized(string candidate, string normalizedTerm)
        {
            // An empty term matches everything, and an empty candidate matches no non-empty term.
            // Each candidate is normalized again on every call, so search and cell formatting do
            // work in proportion to the number of cells.
            if (string.IsNullOrWhiteSpace(normalizedTerm)) return true;
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            return NormalizeSearchTerm(candidate).Contains(normalizedTerm);
        }

        /// <summary>
        /// A row matches when the term occurs in any displayed field, including the quantity and
        /// type label, or in any custom property name or value, even one not shown as a column.
        /// </summary>
        private bool RowMatchesSearch(BomRow row, string normalizedTerm)
        {
            if (row == null) return false;
            if (string.IsNullOrWhiteSpace(normalizedTerm)) return true;

            var candidates = new[]
            {
                row.Item.ToString(),
                row.ItemNumber,
                row.PartNumber,
                row.Description,
                row.Material,
                row.Quantity.ToString(),
                GetBomTypeLabel(row),
                row.Thickness,
                row.Weight,
                row.CostPerKg,
                row.FileName,
                row.Config,
                row.FilePath
            };

            if (candidates.Any(v => ContainsNormalized(v, normalizedTerm))) return true;

            foreach (var kvp in row.AllProps)
            {
                if (ContainsNormalized(kvp.Key, normalizedTerm) || ContainsNormalized(kvp.Value, normalizedTerm))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds _viewRows from _rows and redraws the grid; it runs after typing in the search
        /// box, after an extraction completes and after the column selection changes.
        /// </summary>
        private void ApplySearchFilterAndRefresh()
        {
            if (_computing) return;

            _searchTermNormalized = NormalizeSearchTerm(_txtSearch?.Text ?? "");
            _viewRows.Clear();

            IEnumerable<BomRow> filtered = _rows ?? Enumerable.Empty<BomRow>();
            if (!string.IsNullOrWhiteSpace(_searchTermNormalized))
                filtered = filtered.Where(r => RowMatchesSearch(r, _searchTermNormalized));

            // The grid is redrawn from scratch; edits survive because Grid_CellValueChanged has
            // already stored them in the BomRow objects that FillGrid reads.
            _viewRows.AddRange(filtered);
            FillGrid(_viewRows);
            RefreshStatusForCurrentView();

            if (_btnClearSearch != null)
                _btnClearSearch.Enabled = !string.IsNullOrWhiteSpace(_txtSearch?.Text);
        }

        /// <summary>
        /// Totals cover all rows; when a search is active, the filtered row and unit counts are
        /// appended after them.
        /// </summary>
        private void RefreshStatusForCurrentView()
        {
            if (_computing) return;

            int totalRows = _rows?.Count ?? 0;
            if (totalRows == 0)
            {
                _lblStatus.Text = "Sin datos de BOM para mostrar.";
                _lblStatus.ForeColor = ClrTextSec;
                return;
            }

            string cfg = _cbConfig.SelectedItem?.ToString() ?? "";
            string tipo = _cbBomType.SelectedItem?.ToString() ?? "";
            // Units are the sum of Quantity, so 2 grouped rows with Quantity 3 and 1 read "2 filas
            // | 4 unidades en total".
            int totalQty = _rows.Sum(row => row.Quantity);
            int filteredRows = _viewRows.Count;
            int filteredQty = _viewRows.Sum(row => row.Quantity);
            bool isFiltered = !string.IsNullOrWhiteSpace(_searchTermNormalized);

            string prefix = "OK | " + tipo + " | Config: " + cfg + " | " +
                            totalRows + " fila" + (totalRows != 1 ? "s" : "") + " | " +
                            totalQty + " unidad" + (totalQty != 1 ? "es" : "") + " en total";

            if (isFiltered)
            {
                _lblStatus.Text = prefix +
                                  " | Filtro: " + filteredRows + "/" + totalRows + " filas (" + filteredQty + " uds)";
                // Amber flags a search that hides every row; green otherwise.
                _lblStatus.ForeColor = (filteredRows == 0) ? ClrAmber : ClrGreen;
            }
            else
            {
                _lblStatus.Text = prefix;
                _lblStatus.ForeColor = ClrGreen;
            }
        }

        // ── Llenar grid ───────────────────────────────────────────────────────────
        private void FillGrid(List<BomRow> rows)
        {
            // The flag stays raised while the grid is cleared and refilled and is lowered at the
            // end.
            _suppressCellChange = true;
            _grid.Rows.Clear();

            // In the indented mode the file name is padded with three spaces per level (level 2
            // gets six) and # shows the dotted number; the other modes show the running Item.
            foreach (var r in rows)
            {
                // Rows missing from the index map are skipped rather than shown without a Tag.
                if (!_rowToSourceIndex.TryGetValue(r, out int rowIdx)) continue;
                string tipo = GetBomTypeLabel(r);

                // Fila indentada: añadir indentación al archivo
                string fileDisplay = _currentBomType == BomType.Indented && r.Level > 0
                    ? new string(' ', r.Level * 3) + r.FileName
                    : r.FileName;

                // Para indentado, mostrar el item number en columna #
                string itemDisplay = _currentBomType == BomType.Indented
                    ? r.ItemNumber
                    : r.Item.ToString();

                var rowData = new System.Collections.Generic.List<object>
                {
                    itemDisplay, r.PartNumber, r.Description, r.Material,
                    r.Quantity.ToString(), tipo, r.Thickness, r.Weight, r.CostPerKg,
                    fileDisplay, r.Config, r.FilePath
                };

                // Añadir valores de columnas extra
                foreach (var prop in _selectedExtraColumns)
                {
                    r.AllProps.TryGetValue(prop, out string propVal);
                    rowData.Add(propVal ?? "");
                }

                // The Tag stores the _rows index, which is how editing, formatting and saving find
                // the source row even when the search hides rows above it.
                int di = _grid.Rows.Add(rowData.ToArray());
                _grid.Rows[di].Tag = rowIdx;
            }
            _suppressCellChange = false;
        }

        // ── Tracking de cambios ───────────────────────────────────────────────────
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores events during FillGrid, header events, and columns other than the three
            // editable ones.
            if (_suppressCellChange) return;
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex != COL_PARTNUM && e.ColumnIndex != COL_DESC && e.ColumnIndex != COL_MAT) return;

            int srcIdx = GetSourceIndexFromGridRow(e.RowIndex);
            if (srcIdx < 0) return;

            BomRow row = _rows[srcIdx];

            // Actualizar PartNumber / Description / Material en el BomRow
            string newVal = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            // The new value goes into the BomRow at once, so it survives grid rebuilds and is what
            // BtnSave_Click writes; whether the cell counts as modified depends only on comparison
            // with the Orig value.
            if (e.ColumnIndex == COL_PARTNUM) row.PartNumber  = newVal;
            if (e.ColumnIndex == COL_DESC)    row.Description = newVal;
            if (e.ColumnIndex == COL_MAT)     row.Material    = newVal;

            // Registrar si cambia respecto al valor original
            bool changed = (e.ColumnIndex == COL_PARTNUM && newVal != row.OrigPartNumber) ||
                           (e.ColumnIndex == COL_DESC    && newVal != row.OrigDescription) ||
                           (e.ColumnIndex == COL_MAT     && newVal != row.OrigMaterial);

            // Typing a cell back to its original text removes it from the pending set: changing
            // "PN-10" to "PN-11" and back to "PN-10" leaves nothing to save.
            if (changed) _modifiedCells.Add((srcIdx, e.ColumnIndex));
            else         _modifiedCells.Remove((srcIdx, e.ColumnIndex));

            UpdateSaveButtonState();
            _grid.InvalidateRow(e.RowIndex);
        }

        // ── Color de celdas ───────────────────────────────────────────────────────
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            int srcIdx = GetSourceIndexFromGridRow(e.RowIndex);
            if (srcIdx < 0) return;
            // Styling priority: a modified cell returns early with amber on dark brown. Otherwise
            // a cell matching the search gets a darker background, and the text colour follows the
            // type: in the indented mode assemblies are blue outside the three editable columns,
            // then virtual rows violet, bent sheet metal cyan and flat sheet metal green, with
            // solid parts in the default colour.
            BomRow row = _rows[srcIdx];

            // 1. Celda modificada (prioridad máxima)
            if (_modifiedCells.Contains((srcIdx, e.ColumnIndex)))
            {
                e.CellStyle.BackColor = Color.FromArgb(40, 30, 6);
                e.CellStyle.ForeColor = ClrAmber;
                return;
            }

            // Resaltar celdas que coinciden con la búsqueda
            if (!string.IsNullOrWhiteSpace(_searchTermNormalized) &&
                ContainsNormalized(Convert.ToString(e.Value), _searchTermNormalized))
            {
                e.CellStyle.BackColor          = Color.FromArgb(24, 28, 44);
                e.CellStyle.SelectionBackColor = Color.FromArgb(36, 46, 66);
            }

            // 2. Color por tipo — en ModoIndented los ensamblajes en azul-steel
            if (_currentBomType == BomType.Indented && row.IsAssembly &&
                e.ColumnIndex != COL_PARTNUM && e.ColumnIndex != COL_DESC && e.ColumnIndex != COL_MAT)
                e.CellStyle.ForeColor = ClrBlue; // ensamblajes en azul-steel
            else if (row.IsVirtual)
                e.CellStyle.ForeColor = ClrViolet;
            else if (row.IsSheetMetalBent)
                e.CellStyle.ForeColor = ClrCyan;
            else if (row.IsSheetMetal)
                e.CellStyle.ForeColor = ClrGreen;
        }

        private void UpdateSaveButtonState()
        {
            // Counts distinct rows, not cells: editing part number and description on one row and
            // material on another is three cells but a caption of "(2)".
            int rowsModified = _modifiedCells.Select(x => x.rowIdx).Distinct().Count();
            _btnSave.Enabled = rowsModified > 0;
            _btnSave.Text    = $"💾 Guardar en SW  ({rowsModified})";
        }

        // ── Guardar en SW ─────────────────────────────────────────────────────────
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // With nothing pending the click does nothing; otherwise the user must confirm before
            // any property is written.
            if (_modifiedCells.Count == 0) return;
            var rowsAffected = _modifiedCells.Select(x => x.rowIdx).Distinct().ToList();

            var confirm = MessageBox.Show(
                $"Se van a actualizar las propiedades de {rowsAffected.Count} archivo(s) " +
                "directamente en SolidWorks.\n\n" +
                "Los archivos quedarán como 'modificados' en SW — guárdalos desde SolidWorks " +
                "para confirmar los cambios.\n\n" +
                "¿Continuar?",
                "Guardar cambios en SolidWorks",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            int ok = 0;
            var errs = new List<string>();
            // The audit block opens with a timestamp, document name and row count; each row then
            // adds an [OK] or [ERR] line with old and new values, and a result line closes the
            // block before it is appended to the daily log.
            var auditLines = new List<string>
            {
                "============================================================",
                $"BOM SAVE | {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                $"Documento: {_docName}",
                $"Filas editadas: {rowsAffected.Count}",
                "------------------------------------------------------------"
            };

            foreach (int rowIdx in rowsAffected)
            {
                BomRow row = _rows[rowIdx];
                // Rows built without a document cannot be written and are logged as errors.
                if (row.Doc == null) { errs.Add($"{row.FileName}: doc no disponible"); auditLines.Add($"[ERR] {errs.Last()}"); continue; }

                try
                {
                    // Only the columns actually edited on this row are written; the row's other
                    // fields are left untouched.
                    bool writePN   = _modifiedCells.Contains((rowIdx, COL_PARTNUM));
                    bool writeDesc = _modifiedCells.Contains((rowIdx, COL_DESC));
                    bool writeMat  = _modifiedCells.Contains((rowIdx, COL_MAT));

                    string pnVal   = row.PartNumber  ?? "";
                    string descVal = row.Description ?? "";
                    string matVal  = row.Material    ?? "";

                    var updates = new List<string>();
                    if (writePN)   updates.Add($"PN: '{row.OrigPartNumber}' -> '{pnVal}'");
                    if (writeDesc) updates.Add($"DESC: '{row.OrigDescription}' -> '{descVal}'");
                    if (writeMat)  updates.Add($"MAT: '{row.OrigMaterial}' -> '{matVal}'");

                    // The component's configuration properties are tried first; the general set is
                    // tried when that manager is null or a write throws, and the loop stops after
                    // the first manager whose writes all complete.
                    string[] cfgs = { row.CompConfig ?? "", "" };
                    bool written = false;
                    foreach (string cfg in cfgs)
                    {
                        try
                        {
                            var cpm = row.Doc.Extension.get_CustomPropertyManager(cfg);
                            if (cpm == null) continue;

                            if (writePN)
                            {
                                // The key is the property name the value was read from, so the
                                // edit replaces that property; when the part number came from the
                                // file name, no key exists and "Part Number" is created.
                                // ReplaceValue overwrites an existing property of the same name.
                                string pk = row.PartNumberKey ?? "Part Number";
                                cpm.Add3(pk, (int)swCustomInfoType_e.swCustomInfoText, pnVal,
                                         (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                                row.PartNumber = pnVal;
                                row.OrigPartNumber = pnVal;  // sincronizar: ya no está pendiente
                            }
                            if (writeDesc)
                            {
                                string dk = row.DescriptionKey ?? "Description";
                                cpm.Add3(dk, (int)swCustomInfoType_e.swCustomInfoText, descVal,
                                         (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                                row.Description = descVal;
                                row.OrigDescription = descVal;  // sincronizar: ya no está pendiente
                            }
                            if (writeMat)
                            {
                                // Material is written to a custom property named "Material",
                                // whereas BuildRow reads the part's assigned material first.
                                cpm.Add3("Material",
                                         (int)swCustomInfoType_e.swCustomInfoText, matVal,
                                         (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                                row.Material     = matVal;
                                row.OrigMaterial = matVal;  // sincronizar
                            }
                            // Reaching this point means every requested write on this manager
                            // succeeded, and the Orig fields now equal the written values.
                            written = true;
                            break;
                        }
                        catch { }
                    }

                    string cfgLabel = string.IsNullOrWhiteSpace(row.CompConfig) ? "-" : row.CompConfig;
                    if (written)
                    {
                        ok++;
                        auditLines.Add($"[OK] {row.FileName} | cfg={cfgLabel} | {string.Join("; ", updates)}");
                    }
                    else
                    {
                        errs.Add($"{row.FileName}: no se pudo escribir la propiedad");
                        auditLines.Add($"[ERR] {errs.Last()} | cfg={cfgLabel} | {string.Join("; ", updates)}");
                    }
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "BOM", "BtnSave_Click");
                    errs.Add($"{row.FileName}: {ex.Message}");
                    auditLines.Add($"[ERR] {errs.Last()}");
                }
            }

            auditLines.Add("------------------------------------------------------------");
            auditLines.Add($"Resultado: {ok} OK / {errs.Count} error(es)");
            // An empty return means the log could not be written; the messages below then leave
            // out the log name.
            string auditFile = AppendBomSaveAudit(auditLines);

            // The pending set is emptied for all rows, including failed ones, so their cells lose
            // the amber marking while the edited text stays in the grid and in the BomRow.
            _modifiedCells.Clear();
            _btnSave.Enabled = false;
            _btnSave.Text    = "💾 Guardar en SW  (0)";
            _grid.Invalidate();

            if (errs.Count == 0)
            {
                string okMsg = $"{ok} archivo{(ok != 1 ? "s" : "")} actualizados en SolidWorks. " +
                               "Guárdalos desde SW para confirmar.";
                if (!string.IsNullOrWhiteSpace(auditFile))
                    okMsg += $"  Log: {Path.GetFileName(auditFile)}";
                AlredexToast.Show(this, okMsg, ToastType.Success, 3000);
            }
            else
            {
                // The toast lists the first three errors; the audit log holds all of them.
                string msg = $"{ok} OK · {errs.Count} error{(errs.Count != 1 ? "es" : "")}:\n" +
                             string.Join("\n", errs.Take(3));
                if (!string.IsNullOrWhiteSpace(auditFile))
                    msg += $"\nLog: {Path.GetFileName(auditFile)}";
                AlredexToast.Show(this, msg, ToastType.Warning, 3000);
            }
        }

        // ── Selector de columnas ──────────────────────────────────────────────────
        private void BtnColumns_Click(object sender, EventArgs e)
        {
            // The list is empty when no row has custom properties outside the excluded names; the
            // button is disabled in that case as well.
            if (_allCustomPropNames.Count == 0)
            {
                AlredexToast.Show(this, "No se encontraron propiedades custom en los componentes.", ToastType.Info, 3000);
                return;
            }

            using (var dlg = new ColumnSelectorDialog(_allCustomPropNames, _selectedExtraColumns))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The dialog's selection replaces the list as a whole; columns are rebuilt before
                // the grid fill so the values line up with their headers.
                _selectedExtraColumns = dlg.SelectedColumns;
                RebuildExtraColumns();
                ApplySearchFilterAndRefresh();
            }
        }

        // ── Exportación ───────────────────────────────────────────────────────────
        private void BtnExport_Click(object sender, EventArgs e)
        {
            if (_rows == null || _rows.Count == 0)
            {
                AlredexToast.Show(this, "No hay datos en el BOM para exportar.", ToastType.Warning, 3000); return;
            }

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title      = "Exportar BOM";
                dlg.FileName   = "AlredexTools_BOM_" + _docName;
                // The filter order fixes FilterIndex 1 to 5 as used below; CSV uses a semicolon
                // separator and TSV a tab.
                dlg.Filter     = "CSV — Excel / LibreOffice / Google Sheets (*.csv)|*.csv" +
                                 "|TSV — Valores por tabulador (*.tsv)|*.tsv" +
                                 "|HTML — Tabla web (*.html)|*.html" +
                                 "|JSON — Integración / QA (*.json)|*.json" +
                                 "|Excel XML 2003 (*.xml)|*.xml";
                dlg.FilterIndex = 1;
                dlg.DefaultExt  = "csv";

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // FilterIndex is 1-based and follows the order of the filter string above.
                    switch (dlg.FilterIndex)
                    {
                        case 1: ExportDelimited(dlg.FileName, ';'); break;
                        case 2: ExportDelimited(dlg.FileName, '\t'); break;
                        case 3: ExportHtml(dlg.FileName); break;
                        case 4: ExportJson(dlg.FileName); break;
                        case 5: ExportExcelXml(dlg.FileName); break;
                    }
                    AlredexToast.Show(this, "BOM exportado correctamente.", ToastType.Success, 3000);
                    // Opens a file-browser window with the exported file selected; a failure here
                    // is ignored because the export has already succeeded.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\""); }
                    catch { }
                }
                catch (Exception ex)
                {
                    PluginTelemetry.ReportException(ex, "BOM", "BtnExport_Click");
                    AlredexToast.Show(this, "Error al exportar: " + ex.Message, ToastType.Error, 3000);
                }
            }
        }

        // ── Exportación CSV / TSV ─────────────────────────────────────────────────
        private List<string> GetExportHeaders()
        {
            // The header order must match the value order in GetRowValues, which follows the COL_
            // constants, with the selected custom columns after them.
            var headers = new List<string>
            {
                "#","N° Pieza","Descripción","Material","Cant.","Tipo",
                "Espesor","Peso","Costo/kg","Archivo","Config.","Ruta completa"
            };
            headers.AddRange(_selectedExtraColumns);
            return headers;
        }

        /// <summary>
        /// Export values for one row. Unlike the grid, the file name is not indented; # shows the
        /// dotted number in the indented mode and the running Item otherwise, and a missing custom
        /// property is exported as an empty string.
        /// </summary>
        private List<string> GetRowValues(BomRow r)
        {
            string tipo = r.IsVirtual ? "Virtual" : r.IsAssembly ? "Ensamblaje"
                        : r.IsSheetMetalBent ? "Chapa plegada"
                        : r.IsSheetMetal ? "Chapa desplegada" : "Sólido";

            var vals = new List<string>
            {
                _currentBomType == BomType.Indented ? r.ItemNumber : r.Item.ToString(),
                r.PartNumber, r.Description, r.Material, r.Quantity.ToString(), tipo,
                r.Thickness, r.Weight, r.CostPerKg,
                r.FileName, r.Config, r.FilePath
            };

            foreach (var prop in _selectedExtraColumns)
            {
                r.AllProps.TryGetValue(prop, out string v);
                vals.Add(v ?? "");
            }
            return vals;
        }

        private void ExportDelimited(string path, char sep)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(sep.ToString(), GetExportHeaders().Select(h => CsvField(h, sep))));
            // Every row of _rows is exported, not _viewRows, so an active search does not limit
            // the file.
            foreach (var r in _rows)
                sb.AppendLine(string.Join(sep.ToString(),
                    GetRowValues(r).Select(v => CsvField(v ?? "", sep))));
            // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs recognise UTF-8
            // and show accented text correctly.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Quotes a field that contains the separator, a double quote or a line feed, doubling any
        /// inner quotes; with ';' the value Plate "A"; 3mm becomes "Plate ""A""; 3mm". Other values
        /// pass through unchanged.
        /// </summary>
        private static string CsvField(string v, char sep)
        {
            // Escapa el separador y las comillas si es necesario
            if (v.Contains(sep) || v.Contains('"') || v.Contains('\n'))
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }

        /// <summary>
        /// Writes a self-contained HTML page with inline dark styling; every text value goes
        /// through HtmlEnc, and row classes colour assemblies, virtual parts and sheet metal the
        /// way the grid does.
        /// </summary>
        private void ExportHtml(string path)
        {
            string cfg  = _cbConfig.SelectedItem?.ToString() ?? "";
            string tipo = _cbBomType.SelectedItem?.ToString() ?? "";

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"UTF-8\">");
            sb.AppendLine("<title>AlredexTools BOM — " + HtmlEnc(_docName) + "</title>");
            sb.AppendLine("<style>\r\n" +
"body  { font-family:'Segoe UI',sans-serif; background:#0e0f17; color:#e4e6f4; padding:32px; }\r\n" +
"h2    { font-size:18px; margin-bottom:4px; color:#00d2d7; }\r\n" +
"p     { font-size:12px; color:#6e739b; margin-bottom:20px; }\r\n" +
"table { border-collapse:collapse; width:100%; font-size:12px; }\r\n" +
"th    { background:#161824; color:#6e739b; padding:10px 14px; text-align:left;\r\n" +
"        border-bottom:2px solid #2a2d45; white-space:nowrap; }\r\n" +
"td    { padding:9px 14px; border-bottom:1px solid #1e2236; vertical-align:top; word-break:break-word; }\r\n" +
"tr:nth-child(even) td { background:#12141f; }\r\n" +
"tr:hover td { background:#1c1f30; }\r\n" +
".asm  { color:#7aa2f7; }\r\n" +
".virt { color:#a06ef5; }\r\n" +
".bent { color:#00d2d7; }\r\n" +
".flat { color:#30c477; }\r\n" +
".qty  { text-align:center; font-weight:700; color:#00d2d7; }\r\n" +
".footer { margin-top:24px; font-size:11px; color:#3b3f60; }\r\n" +
"</style></head><body>");

            sb.AppendLine("<h2>BOM — " + HtmlEnc(_docName) + "</h2>");
            sb.AppendLine("<p>Tipo: <strong>" + HtmlEnc(tipo) +
                          "</strong>  ·  Config: <strong>" + HtmlEnc(cfg) + "</strong>  ·  " +
                          $"Exportado: {DateTime.Now:dd/MM/yyyy HH:mm}  ·  " +
                          $"{_rows.Count} filas · {_rows.Sum(r=>r.Quantity)} unidades  ·  AlredexTools</p>");

            sb.AppendLine("<table><thead><tr>");
            var headers = GetExportHeaders();
            foreach (var h in headers) sb.Append("<th>" + HtmlEnc(h) + "</th>");
            sb.AppendLine("</tr></thead><tbody>");

            // Must stay equal to the position of Cant. in GetExportHeaders, which is also COL_QTY.
            const int qtyIdx = 4; // índice de la columna Cant.
            foreach (var r in _rows)
            {
                string cls = r.IsVirtual ? "virt" : r.IsAssembly ? "asm" : r.IsSheetMetalBent ? "bent" : r.IsSheetMetal ? "flat" : "";
                sb.Append("<tr class=\"" + cls + "\">");
                var vals = GetRowValues(r);
                for (int vi = 0; vi < vals.Count; vi++)
                {
                    string cellCls = (vi == qtyIdx) ? " class=\"qty\"" : "";
                    sb.Append("<td" + cellCls + ">" + HtmlEnc(vals[vi]) + "</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("<div class=\"footer\">Generado por AlredexTools · " + HtmlEnc(_docName) + "</div>");
            sb.AppendLine("</body></html>");

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        // ── Exportación JSON ──────────────────────────────────────────────────────
        private void ExportJson(string path)
        {
            string cfg = _cbConfig.SelectedItem?.ToString() ?? "";
            string tipo = _cbBomType.SelectedItem?.ToString() ?? "";

            // Quantity stays numeric here, unlike the other formats, and custom maps each selected
            // column to its value, or "" when the row lacks it.
            var rowsData = _rows.Select(r => new
            {
                item = _currentBomType == BomType.Indented ? r.ItemNumber : r.Item.ToString(),
                partNumber = r.PartNumber,
                description = r.Description,
                material = r.Material,
                quantity = r.Quantity,
                type = r.IsVirtual ? "Virtual" : r.IsAssembly ? "Ensamblaje" : r.IsSheetMetalBent ? "Chapa plegada" : r.IsSheetMetal ? "Chapa desplegada" : "Sólido",
                thickness = r.Thickness,
                weight = r.Weight,
                costPerKg = r.CostPerKg,
                file = r.FileName,
                config = r.Config,
                filePath = r.FilePath,
                custom = _selectedExtraColumns.ToDictionary(
                    k => k,
                    k => r.AllProps.TryGetValue(k, out string v) ? v : "",
                    StringComparer.OrdinalIgnoreCase)
            }).ToList();

            // Summary counts are over rows, not instances: assemblies and parts split the rows by
            // IsAssembly, while virtuals is counted separately and overlaps both.
            var doc = new
            {
                schema = "yibtools.bom.v1",
                generatedAtUtc = DateTime.UtcNow.ToString("o"),
                assembly = new { name = _docName, configuration = cfg, bomType = tipo },
                columns = GetExportHeaders(),
                summary = new
                {
                    rows = _rows.Count,
                    quantity = _rows.Sum(x => x.Quantity),
                    assemblies = _rows.Count(x => x.IsAssembly),
                    parts = _rows.Count(x => !x.IsAssembly),
                    virtuals = _rows.Count(x => x.IsVirtual)
                },
                rows = rowsData
            };

            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(doc, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(true));
        }

        // ── Exportación Excel XML 2003 ───────────────────────────────────────────
        private void ExportExcelXml(string path)
        {
            // SpreadsheetML 2003 workbook with a summary sheet and a BOM sheet; every BOM cell is
            // typed String, so codes such as part numbers with leading zeros stay text, while the
            // summary counts are typed Number.
            string cfg = _cbConfig.SelectedItem?.ToString() ?? "";
            string tipo = _cbBomType.SelectedItem?.ToString() ?? "";
            var headers = GetExportHeaders();

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\"?>");
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" " +
                          "xmlns:o=\"urn:schemas-microsoft-com:office:office\" " +
                          "xmlns:x=\"urn:schemas-microsoft-com:office:excel\" " +
                          "xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine("  <Styles>");
            sb.AppendLine("    <Style ss:ID=\"hdr\"><Font ss:Bold=\"1\"/></Style>");
            sb.AppendLine("    <Style ss:ID=\"title\"><Font ss:Bold=\"1\" ss:Size=\"12\"/></Style>");
            sb.AppendLine("  </Styles>");

            // Hoja resumen
            sb.AppendLine("  <Worksheet ss:Name=\"Resumen\"><Table>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"title\"><Data ss:Type=\"String\">BOM AlredexTools</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Documento</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(_docName) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Configuración</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(cfg) + "</Data></Cell></Row>");
            sb.AppendLine("    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Tipo BOM</Data></Cell><Cell><Data ss:Type=\"String\">" + XmlEscape(tipo) + "</Data></Cell></Row>");
            sb.AppendLine($"    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Filas</Data></Cell><Cell><Data ss:Type=\"Number\">{_rows.Count}</Data></Cell></Row>");
            sb.AppendLine($"    <Row><Cell ss:StyleID=\"hdr\"><Data ss:Type=\"String\">Cantidad total</Data></Cell><Cell><Data ss:Type=\"Number\">{_rows.Sum(x => x.Quantity)}</Data></Cell></Row>");
            sb.AppendLine("  </Table></Worksheet>");

            // Hoja BOM
            sb.AppendLine("  <Worksheet ss:Name=\"BOM\"><Table>");
            sb.AppendLine("    <Row ss:StyleID=\"hdr\">" + string.Join("", headers.Select(h => "<Cell><Data ss:Type=\"String\">" + XmlEscape(h) + "</Data></Cell>")) + "</Row>");
            foreach (var r in _rows)
            {
                var vals = GetRowValues(r);
                // Values pass through XmlEscape so characters like & or < in descriptions keep the
                // document well-formed.
                sb.AppendLine("    <Row>" + string.Join("", vals.Select(v => "<Cell><Data ss:Type=\"String\">" + XmlEscape(v ?? "") + "</Data></Cell>")) + "</Row>");
            }
            sb.AppendLine("  </Table></Worksheet>");

            sb.AppendLine("</Workbook>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Appends to one log per day under the data folder's logs directory, with the current date
        /// as yyyyMMdd in the file name. Returns the file path, or "" if anything fails, so a
        /// logging problem does not interrupt the save.
        /// </summary>
        private static string AppendBomSaveAudit(IEnumerable<string> lines)
        {
            try
            {
                string root = AlredexSettings.DataFolder;
                string dir = Path.Combine(root, "logs");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, $"bom-save-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllLines(file, lines ?? Enumerable.Empty<string>(), new UTF8Encoding(true));
                return file;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with XML entities; null input
        /// becomes "".
        /// </summary>
        private static string XmlEscape(string v)
        {
            return SecurityElement.Escape(v ?? "") ?? "";
        }

        private static string HtmlEnc(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            // & is replaced first so the entities produced by the later replacements are not
            // escaped a second time.
            return v.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;")
                    .Replace("\"","&quot;").Replace("'","&#39;");
        }

        // ── Factory helpers ───────────────────────────────────────────────────────
        private static Button MakeBtn(string text, int x, int y, int w, int h,
                                      Color bg, Color fg)
            => AlredexFormTheme.CreateActionButton(text, x, y, w, h, bg, fg, FntSmall);

        private static CheckBox MakeChk(string text, int x, int y, bool check) => new CheckBox
        {
            Text=text, Font=FntSmall, ForeColor=Color.FromArgb(180,185,220), BackColor=Color.Transparent,
            Checked=check, Location=new Point(x,y), AutoSize=true,
            Cursor=Cursors.Hand
        };

        private static Label MakeLabel(string text, int x, int y) => new Label
        {
            Text=text, Font=FntSmall, ForeColor=ClrTextSec, BackColor=Color.Transparent, AutoSize=true,
            Location=new Point(x,y)
        };

        /// <summary>
        /// DropDownList blocks free typing, so a selection can only be one of the listed items.
        /// </summary>
        private static ComboBox MakeCombo(int x, int y, int w) => new ComboBox
        {
            DropDownStyle=ComboBoxStyle.DropDownList,
            Font=FntNormal, BackColor=ClrCard, ForeColor=ClrTextPrim,
            FlatStyle=FlatStyle.Flat, Location=new Point(x,y), Size=new Size(w,24),
            DropDownWidth = w
        };

        private static TextBox MakeSearchBox(int x, int y, int w) => new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(w, 24),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(14, 16, 26),
            ForeColor = ClrTextPrim,
            Font = FntSmall
        };

        protected override void Dispose(bool disposing) { base.Dispose(disposing); }
    }
}
