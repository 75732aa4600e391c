/*
 * Loads SolidWorks parts and assemblies into a grid, from either the active assembly's component
 * tree or the .sldprt/.sldasm files in a folder. For each file it shows four custom properties
 * (part number, description, material, revision), lets the user edit them cell by cell or in bulk,
 * and writes the changes back. Loading and saving each run on a BackgroundWorker, but every
 * SolidWorks call is marshalled to the UI thread with Invoke, so the worker mainly sequences items
 * and reports progress. Each MetaRow keeps current and original values, _rows shares its indices
 * with the grid rows, and _modifiedCells records which (row, column) pairs differ from their
 * originals. Saving writes only ticked rows that differ, opening closed files silently and
 * refreshing the originals on success.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>
    /// A dialog whose methods run either from control events wired in BuildUI or from the
    /// background workers those events start; the grid, _rows and _modifiedCells are the state they
    /// all share.
    /// </summary>
    public class FormMetadataEditor : Form
    {
        /// <summary>
        /// SolidWorks application used to read the active document, enumerate open documents, and
        /// open, save and close files; the constructor rejects null, so later code calls it without
        /// checking.
        /// </summary>
        private readonly SldWorks _swApp;
        /// <summary>
        /// Set while FillGrid or RefreshGridValues write cells from code, so Grid_CellValueChanged
        /// ignores those writes instead of treating them as user edits.
        /// </summary>
        private bool _suppressCellChange;

        public FormMetadataEditor(SldWorks swApp)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            // BuildUI reads _swApp.ActiveDoc to choose the default source, so the field has to be
            // assigned before it runs.
            BuildUI();
            AlredexFormTheme.TryApplyWindowIcon(this);
        }

        // ── Colores ─────────────────────────────────────────────────────────
        static readonly Color ClrBg = Color.FromArgb(14, 15, 23);
        static readonly Color ClrCard = Color.FromArgb(20, 22, 36);
        static readonly Color ClrCard2 = Color.FromArgb(17, 19, 30);
        static readonly Color ClrBorder = Color.FromArgb(32, 35, 54);
        static readonly Color ClrCyan = Color.FromArgb(0, 210, 215);
        static readonly Color ClrGreen = Color.FromArgb(48, 196, 119);
        static readonly Color ClrAmber = Color.FromArgb(255, 193, 37);
        static readonly Color ClrRed = Color.FromArgb(232, 78, 78);
        static readonly Color ClrBlue = Color.FromArgb(122, 162, 247);
        static readonly Color ClrViolet = Color.FromArgb(160, 110, 255);
        static readonly Color ClrTextPrim = Color.FromArgb(228, 230, 244);
        static readonly Color ClrTextSec = Color.FromArgb(110, 115, 155);
        static readonly Font FntTitle = new Font("Segoe UI", 13, FontStyle.Bold);
        static readonly Font FntSub = new Font("Segoe UI", 8.5f);
        static readonly Font FntNormal = new Font("Segoe UI", 9);
        static readonly Font FntSmall = new Font("Segoe UI", 8);
        static readonly Font FntSmallB = new Font("Segoe UI", 8, FontStyle.Bold);
        static readonly Font FntMono = new Font("Consolas", 8.5f);
        static readonly Font FntIcon = new Font("Segoe UI Symbol", 22);

        /// <summary>
        /// Client width of the form; the panels span it fully and every control is placed at
        /// absolute pixel offsets inside it.
        /// </summary>
        private const int W = 1020;
        private const int MX = 16;

        /// <summary>
        /// Grid column indices; they must match the order in which BuildGridColumns adds columns
        /// and FillGrid passes values, because cells are addressed only by these numbers.
        /// </summary>
        private const int COL_CHK = 0;
        private const int COL_PN = 1;
        private const int COL_DESC = 2;
        private const int COL_MAT = 3;
        private const int COL_REV = 4;
        private const int COL_TIPO = 5;
        private const int COL_STATE = 6;
        private const int COL_FILE = 7;
        private const int COL_CFG = 8;
        private const int COL_PATH = 9;
        private const int COL_FIXED = 10;

        // ── Controles ────────────────────────────────────────────────────────
        private RadioButton _radioAsm, _radioFolder;
        private TextBox _txtFolder;
        private Button _btnBrowse;
        private CheckBox _chkSubfolders;
        private Button _btnCargar;
        private ComboBox _cbReplaceField;
        private TextBox _txtBuscar, _txtReemplazar;
        private CheckBox _chkSoloVacios;
        private Button _btnApplyReplace, _btnClearReplace;
        private Label _lblStatus;
        private ProgressBar _progress;
        private DataGridView _grid;
        private Button _btnPreview, _btnSave;

        /// <summary>
        /// Rows from the last successful load; index i here is assumed to be grid row i, which the
        /// cell events, the formatting and the keys of _modifiedCells all rely on.
        /// </summary>
        private List<MetaRow> _rows = new List<MetaRow>();
        /// <summary>
        /// Cells whose current value differs from the row's original, keyed by grid row index and
        /// grid column; it drives the amber highlighting and the file count shown on the save
        /// button.
        /// </summary>
        private readonly HashSet<(int row, int col)> _modifiedCells
                             = new HashSet<(int, int)>();

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        // ── Construcción de la UI ────────────────────────────────────────────
        private void BuildUI()
        {
            Text = "Editor de Metadata - AlredexTools";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            BackColor = ClrBg;
            Font = FntNormal;
            ClientSize = new Size(W, 726);

            // ── Cabecera ──────────────────────────────────────────────────────
            var hdr = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(W, 70),
                BackColor = Color.FromArgb(10, 11, 18)
            };
            // The header is drawn by the shared theme in PaintHeader, with a subtitle chosen from
            // the current source radio.
            hdr.Paint += PaintHeader;
            Controls.Add(hdr);

            // ── Barra de origen ───────────────────────────────────────────────
            var pSrc = new Panel
            {
                Location = new Point(0, 70),
                Size = new Size(W, 52),
                BackColor = Color.FromArgb(12, 13, 20)
            };
            // Draws top and bottom border lines and a thin violet accent bar along the left edge
            // of the source bar.
            pSrc.Paint += (s, e) =>
            {
                using (var pen = new Pen(ClrBorder))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pSrc.Width, 0);
                    e.Graphics.DrawLine(pen, 0, pSrc.Height - 1, pSrc.Width, pSrc.Height - 1);
                }
                using (var br = new SolidBrush(ClrViolet))
                    e.Graphics.FillRectangle(br, new Rectangle(0, 8, 3, 36));
            };
            Controls.Add(pSrc);

            pSrc.Controls.Add(MakeLbl("Origen:", 20, 17));

            // The assembly source is offered only when the active document is an assembly;
            // otherwise its radio is disabled and dimmed, the folder radio starts checked, and the
            // folder controls start enabled.
            bool asmActivo = _swApp.ActiveDoc is IAssemblyDoc;
            _radioAsm = new RadioButton
            {
                Text = "Ensamblaje activo",
                Font = FntSmall,
                ForeColor = asmActivo ? ClrTextPrim : Color.FromArgb(60, ClrTextSec.R, ClrTextSec.G, ClrTextSec.B),
                BackColor = Color.Transparent,
                Checked = asmActivo,
                Enabled = asmActivo,
                Location = new Point(76, 16),
                AutoSize = true,
                Cursor = Cursors.Hand
            };
            pSrc.Controls.Add(_radioAsm);

            _radioFolder = new RadioButton
            {
                Text = "Carpeta en disco:",
                Font = FntSmall,
                ForeColor = ClrTextPrim,
                BackColor = Color.Transparent,
                Checked = !asmActivo,
                Location = new Point(200, 16),
                AutoSize = true,
                Cursor = Cursors.Hand
            };
            // Only this handler toggles the folder controls; because both radios share a
            // container, checking either one changes this radio's state and fires it.
            _radioFolder.CheckedChanged += (s, e) =>
            {
                bool en = _radioFolder.Checked;
                _txtFolder.Enabled = en;
                _btnBrowse.Enabled = en;
                _chkSubfolders.Enabled = en;
            };
            pSrc.Controls.Add(_radioFolder);

            _txtFolder = new TextBox
            {
                Location = new Point(316, 13),
                Size = new Size(340, 22),
                Font = FntNormal,
                BackColor = Color.FromArgb(22, 24, 38),
                ForeColor = ClrTextPrim,
                BorderStyle = BorderStyle.FixedSingle,
                Enabled = !asmActivo
            };
            pSrc.Controls.Add(_txtFolder);

            // MakeBtn hands the styling to the shared theme; the last two colours are background
            // and text.
            _btnBrowse = MakeBtn("📂 Examinar", 662, 12, 92, 26, ClrCard, ClrBlue);
            _btnBrowse.Enabled = !asmActivo;
            // The chosen path only fills the text box; nothing is read until «Cargar» is pressed.
            _btnBrowse.Click += (s, e) =>
            {
                using (var fbd = new FolderBrowserDialog
                {
                    Description = "Selecciona la carpeta con archivos SolidWorks",
                    ShowNewFolderButton = false
                })
                {
                    if (fbd.ShowDialog(this) == DialogResult.OK)
                        _txtFolder.Text = fbd.SelectedPath;
                }
            };
            pSrc.Controls.Add(_btnBrowse);

            _chkSubfolders = new CheckBox
            {
                Text = "Subcarpetas",
                Font = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Checked = true,
                Enabled = !asmActivo,
                Location = new Point(762, 17),
                AutoSize = true,
                Cursor = Cursors.Hand
            };
            pSrc.Controls.Add(_chkSubfolders);

            _btnCargar = MakeBtn("↺ Cargar", 938, 12, 50, 26, ClrCard, ClrCyan);
            // Loading discards all current rows and edit marks, so any unsaved grid changes are
            // lost.
            _btnCargar.Click += (s, e) => CargarComponentes();
            pSrc.Controls.Add(_btnCargar);

            // ── Barra de reemplazo masivo ─────────────────────────────────────
            var pRepl = new Panel
            {
                Location = new Point(0, 122),
                Size = new Size(W, 76),
                BackColor = Color.FromArgb(11, 13, 21)
            };
            pRepl.Paint += (s, e) =>
            {
                using (var pen = new Pen(ClrBorder))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pRepl.Width, 0);
                    e.Graphics.DrawLine(pen, 0, pRepl.Height - 1, pRepl.Width, pRepl.Height - 1);
                }
            };
            Controls.Add(pRepl);

            pRepl.Controls.Add(MakeLbl("Campo:", 16, 13));
            // Item order matters: BtnApplyReplace maps SelectedIndex 0 to 3 onto part number,
            // description, material and revision in this order.
            _cbReplaceField = MakeCbo(66, 9, 120);
            _cbReplaceField.Items.AddRange(new object[] { "N° Pieza", "Descripción", "Material", "Revisión" });
            _cbReplaceField.SelectedIndex = 1;   // Descripción por defecto
            pRepl.Controls.Add(_cbReplaceField);

            pRepl.Controls.Add(MakeLbl("Buscar:", 196, 13));
            _txtBuscar = MakeTxt(244, 9, 206, "");
            pRepl.Controls.Add(_txtBuscar);

            pRepl.Controls.Add(MakeLbl("→  Reemplazar:", 460, 13));
            _txtReemplazar = MakeTxt(562, 9, 224, "");
            pRepl.Controls.Add(_txtReemplazar);

            _chkSoloVacios = new CheckBox
            {
                Text = "Solo vacíos  (rellena únicamente celdas sin valor)",
                Font = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                Location = new Point(16, 48),
                AutoSize = true,
                Cursor = Cursors.Hand
            };
            // Si marcan solo-vacíos, desactivar el campo Buscar
            _chkSoloVacios.CheckedChanged += (s, e) => _txtBuscar.Enabled = !_chkSoloVacios.Checked;
            pRepl.Controls.Add(_chkSoloVacios);

            _btnApplyReplace = MakeBtn("⚡ Aplicar a todos", 810, 43, 150, 26, ClrCard, ClrAmber);
            _btnApplyReplace.Click += BtnApplyReplace_Click;
            pRepl.Controls.Add(_btnApplyReplace);

            _btnClearReplace = MakeBtn("✕", 968, 43, 28, 26, ClrCard, ClrTextSec);
            // Clears only the replace inputs; values already applied to rows stay as they are.
            _btnClearReplace.Click += (s, e) => { _txtBuscar.Text = ""; _txtReemplazar.Text = ""; _chkSoloVacios.Checked = false; };
            pRepl.Controls.Add(_btnClearReplace);

            // ── Estado ────────────────────────────────────────────────────────
            _lblStatus = new Label
            {
                Text = "Selecciona el origen y pulsa «Cargar».",
                Font = FntSmall,
                ForeColor = ClrTextSec,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(16, 208)
            };
            Controls.Add(_lblStatus);

            // The maximum is set to the file count or change count before each run, and the values
            // reported into the bar are item counts, not percentages.
            _progress = new ProgressBar
            {
                Location = new Point(704, 204),
                Size = new Size(284, 14),
                Style = ProgressBarStyle.Continuous,
                Visible = false,
                BackColor = ClrCard2,
                ForeColor = ClrViolet
            };
            Controls.Add(_progress);

            // ── Grid ──────────────────────────────────────────────────────────
            _grid = new DataGridView
            {
                Location = new Point(16, 226),
                Size = new Size(988, 448),
                BackgroundColor = ClrCard2,
                GridColor = ClrBorder,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ScrollBars = ScrollBars.Both,
                Font = FntSmall,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 34,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = ClrCard;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = ClrTextSec;
            _grid.ColumnHeadersDefaultCellStyle.Font = FntSmallB;
            _grid.DefaultCellStyle.BackColor = ClrCard2;
            _grid.DefaultCellStyle.ForeColor = ClrTextPrim;
            _grid.DefaultCellStyle.Font = FntSmall;
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 32, 52);
            _grid.DefaultCellStyle.SelectionForeColor = ClrTextPrim;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 20, 32);
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            // CellValueChanged keeps _rows in step with user edits; CellFormatting colours each
            // cell from _rows and _modifiedCells on every paint.
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellFormatting += Grid_CellFormatting;
            // Commits an edit as soon as the cell is dirty, so ticking an «Incl.» checkbox raises
            // CellValueChanged at once instead of only when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // Columns are built before any rows exist; FillGrid later passes values positionally
            // in the same order.
            BuildGridColumns();
            Controls.Add(_grid);

            // ── Separador ────────────────────────────────────────────────────
            Controls.Add(new Panel { Location = new Point(0, 678), Size = new Size(W, 1), BackColor = ClrBorder });

            var lblLegend = new Label
            {
                Text = "⚠  Abiertos: SW marca con *  ·  Cerrados: se guardan automáticamente en disco.",
                Font = FntSmall,
                ForeColor = Color.FromArgb(130, ClrAmber.R, ClrAmber.G, ClrAmber.B),
                BackColor = Color.Transparent,
                AutoSize = true,
                MaximumSize = new Size(560, 30),
                Location = new Point(16, 688)
            };
            Controls.Add(lblLegend);

            _btnPreview = MakeBtn("🔍 Previsualizar", 648, 684, 118, 28, ClrCard, ClrAmber);
            // Both start disabled: FinalizarCarga enables preview after a non-empty load, and
            // UpdateSaveButton enables save once a cell differs from its original.
            _btnPreview.Enabled = false;
            _btnPreview.Click += BtnPreview_Click;
            Controls.Add(_btnPreview);

            _btnSave = MakeBtn("💾 Guardar en SW", 774, 684, 142, 28,
                                  Color.FromArgb(14, 22, 18), ClrGreen);
            _btnSave.Enabled = false;
            _btnSave.Click += BtnSave_Click;
            Controls.Add(_btnSave);

            var btnCerrar = MakeBtn("Cerrar", 924, 684, 62, 28, ClrCard, ClrTextSec);
            btnCerrar.Click += (s, e) => Close();
            Controls.Add(btnCerrar);
        }

        /// <summary>
        /// Builds ten columns: an include checkbox, four editable text columns with amber headers
        /// and five read-only info columns. Under Fill mode FillWeight values only set relative
        /// widths, so «Descripción» at 168 gets roughly 1.7 times the width of «Material» at 98.
        /// </summary>
        private void BuildGridColumns()
        {
            // Clearing first lets the method run again without duplicating columns.
            _grid.Columns.Clear();

            // ── Col 0: checkbox Incluir ──────────────────────────────────────
            var chkCol = new DataGridViewCheckBoxColumn
            {
                HeaderText = "Incl.",
                ReadOnly = false,
                FillWeight = 40f,
                TrueValue = true,
                FalseValue = false
            };
            chkCol.HeaderCell.Style.ForeColor = ClrGreen;
            _grid.Columns.Add(chkCol);

            // ── Col 1-4: campos editables ────────────────────────────────────
            (string hdr, int fw, bool ro)[] cols =
            {
                ("N° Pieza",    110, false),  // col 1
                ("Descripción", 168, false),  // col 2
                ("Material",     98, false),  // col 3
                ("Revisión",     60, false),  // col 4
            };
            foreach (var (hdr, fw, ro) in cols)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    HeaderText = hdr,
                    ReadOnly = ro,
                    FillWeight = fw,
                    DefaultCellStyle = { WrapMode = DataGridViewTriState.True }
                };
                if (!ro)
                    col.HeaderCell.Style.ForeColor = ClrAmber;
                _grid.Columns.Add(col);
            }

            // ── Col 5-9: info (solo lectura) ─────────────────────────────────
            (string hdr, int fw, bool ro)[] info =
            {
                ("Tipo",           68, true),
                ("Estado",         70, true),
                ("Archivo",       126, true),
                ("Config.",        72, true),
                ("Ruta completa", 196, true),
            };
            foreach (var (hdr, fw, ro) in info)
            {
                var col = new DataGridViewTextBoxColumn
                {
                    HeaderText = hdr,
                    ReadOnly = ro,
                    FillWeight = fw,
                    DefaultCellStyle = { WrapMode = DataGridViewTriState.True }
                };
                if (!ro)
                    col.HeaderCell.Style.ForeColor = ClrAmber;
                _grid.Columns.Add(col);
            }
        }

        // ── Cargar componentes ───────────────────────────────────────────────
        private void CargarComponentes()
        {
            // Resets everything tied to the previous load before a new one starts: edit marks,
            // grid rows, _rows and progress. The load button stays disabled until FinalizarCarga
            // or an early validation return in CargarDesdeCarpeta enables it again.
            _btnCargar.Enabled = false;
            _btnSave.Enabled = false;
            _btnPreview.Enabled = false;
            _modifiedCells.Clear();
            _grid.Rows.Clear();
            _rows.Clear();
            _progress.Value = 0;
            _progress.Visible = true;
            _lblStatus.Text = "⠋ Cargando…";
            _lblStatus.ForeColor = ClrCyan;

            // The assembly source needs no input validation; the folder source validates its path
            // on the UI thread before starting a worker.
            if (_radioAsm.Checked) CargarDesdeEnsamblaje();
            else CargarDesdeCarpeta();
        }

        private void CargarDesdeEnsamblaje()
        {
            // The scan's return value reaches FinalizarCarga as e.Result, and an exception thrown
            // by the scan arrives there as e.Error.
            var bw = new BackgroundWorker();
            bw.DoWork += (s, e) => e.Result = ScanDesdeEnsamblaje();
            bw.RunWorkerCompleted += (s, e) => FinalizarCarga(e);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread but performs all of its work inside one Invoke, so the
        /// SolidWorks calls execute on the UI thread while the worker only waits. The list stays
        /// empty if the active document is not an assembly at that moment.
        /// </summary>
        private List<MetaRow> ScanDesdeEnsamblaje()
        {
            var result = new List<MetaRow>();

            this.Invoke((Action)(() =>
            {
                var asmDoc = _swApp.ActiveDoc as ModelDoc2;
                // The active document is read again here; if it is no longer an assembly, the
                // empty result makes FinalizarCarga report that no components were found.
                if (asmDoc == null || !(asmDoc is IAssemblyDoc)) return;

                var openDocs = GetOpenDocPaths();
                // Shared by the whole scan so that each file path yields at most one row,
                // whichever traversal finds it first.
                var rutasVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // The visual FeatureManager tree is tried first; the feature walk below runs only
                // when that tree cannot be obtained or contains no usable component node.
                bool recursiveTreeScan = TryScanFromVisualTree(asmDoc, openDocs, rutasVistas, result);
                if (recursiveTreeScan)
                    return;

                // Fallback walk over top-level features, keeping those whose specific feature is a
                // non-root component; ProcesarComp then descends into subassemblies through
                // GetChildren.
                IFeature feat = asmDoc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    try
                    {
                        var spec = feat.GetSpecificFeature2();
                        var comp = spec as IComponent2;
                        if (comp != null && !comp.IsRoot())
                            ProcesarComp(comp, openDocs, rutasVistas, result, 0);
                    }
                    catch { }
                    // If moving to the next feature throws, the walk stops instead of revisiting
                    // the same feature forever.
                    try { feat = feat.GetNextFeature() as IFeature; } catch { break; }
                }
            }));

            return result;
        }

        /// <summary>
        /// Takes the root tree item from the bottom FeatureManager pane, falling back to the top
        /// pane. It returns false when neither pane gives a root or when no component node is found
        /// anywhere below it, which sends the caller to the feature walk.
        /// </summary>
        private bool TryScanFromVisualTree(ModelDoc2 doc, HashSet<string> openDocs, HashSet<string> rutasVistas, List<MetaRow> result)
        {
            ITreeControlItem root = null;
            try
            {
                IFeatureManager fm = doc.FeatureManager;
                if (fm != null)
                {
                    try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneBottom); }
                    catch { }

                    if (root == null)
                    {
                        try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop); }
                        catch { }
                    }
                }
            }
            catch { }

            if (root == null)
                return false;

            bool encontroComponentes = false;
            // encontroComponentes travels by ref through the whole recursion, so a single
            // component anywhere in the tree makes the result true.
            RecorrerNodosArbolMetadata(root, 0, openDocs, rutasVistas, result, ref encontroComponentes);
            return encontroComponentes;
        }

        /// <summary>
        /// Walks a node's children. Component nodes get a row with recorrerHijos false, because
        /// this method itself recurses into their tree children at depth + 1. Non-component nodes
        /// are entered only at depth 0 and only when ShouldTraverseRootNode accepts them, keeping
        /// the same depth, so components inside a top-level folder still appear at level 0.
        /// </summary>
        private void RecorrerNodosArbolMetadata(ITreeControlItem parent, int depth, HashSet<string> openDocs,
                                                HashSet<string> rutasVistas, List<MetaRow> result, ref bool encontroComponentes)
        {
            ITreeControlItem child = null;
            try { child = parent.GetFirstChild(); }
            catch { child = null; }

            while (child != null)
            {
                bool isComponent = false;
                IComponent2 comp = null;
                try
                {
                    // If reading the node type throws, the node is treated as a non-component.
                    isComponent = child.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Component;
                }
                catch { }

                if (isComponent)
                {
                    try
                    {
                        comp = child.Object as IComponent2;
                    }
                    catch
                    {
                        comp = null;
                    }

                    // A node that does not yield a non-root component is skipped together with
                    // everything under it.
                    if (comp != null && !comp.IsRoot())
                    {
                        ProcesarComp(comp, openDocs, rutasVistas, result, depth, recorrerHijos: false);
                        encontroComponentes = true;
                        RecorrerNodosArbolMetadata(child, depth + 1, openDocs, rutasVistas, result, ref encontroComponentes);
                    }
                }
                else if (depth == 0 && ShouldTraverseRootNode(child))
                {
                    RecorrerNodosArbolMetadata(child, depth, openDocs, rutasVistas, result, ref encontroComponentes);
                }

                // If stepping to the next sibling throws, this level's loop ends.
                try { child = child.GetNext(); }
                catch { break; }
            }
        }

        /// <summary>
        /// Decides whether a non-component top-level node is worth entering by matching its trimmed
        /// lower-case text against Spanish and English names of mates, history, sensors,
        /// annotations, origin, equations, display states, lights and cameras. Matching is by
        /// substring, so «Mates (3)» becomes «mates (3)» and is rejected. Nodes whose text is empty
        /// or cannot be read are entered.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string text = "";
            try { text = (node.Text ?? "").Trim().ToLowerInvariant(); }
            catch { text = ""; }

            if (string.IsNullOrWhiteSpace(text))
                return true;

            string[] excluded =
            {
                "relaciones de posicion", "relaciones de posición", "mates",
                "historial", "history", "sensores", "sensors",
                "anotaciones", "annotations", "origen", "origin", "ecuaciones", "equations",
                "estado de visualizacion", "estado de visualización", "display state",
                "luces", "lights", "camaras", "cámaras", "cameras"
            };

            foreach (string token in excluded)
            {
                if (text.Contains(token))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Turns one component into a MetaRow and, when recorrerHijos is true and the component is
        /// an assembly, continues into its children one level deeper. Each value is read under its
        /// own guard, so one failing call leaves that value at its default instead of dropping the
        /// component.
        /// </summary>
        private void ProcesarComp(IComponent2 comp, HashSet<string> openDocs,
                                  HashSet<string> rutasVistas, List<MetaRow> result, int nivel,
                                  bool recorrerHijos = true)
        {
            string path = "";
            bool virt = false;
            bool isAsm = false;
            string refCfg = "";

            try { path = comp.GetPathName(); } catch { }
            try { virt = comp.IsVirtual; } catch { }
            try { isAsm = comp.GetModelDoc2() is IAssemblyDoc; } catch { }
            try { refCfg = comp.ReferencedConfiguration; } catch { }

            // Virtual components produce no row, and their children are not visited.
            if (virt) return;

            // Normalizar ruta para evitar duplicados por mayúsculas/minúsculas.
            string rutaNorm = string.IsNullOrWhiteSpace(path) ? "" : path.ToUpperInvariant();
            // Paths are compared in upper case, so a file used by several instances, or referenced
            // with different casing, yields one row. Components without a path are never
            // deduplicated.
            if (!string.IsNullOrWhiteSpace(rutaNorm))
            {
                if (rutasVistas.Contains(rutaNorm))
                {
                    // Ya procesada: solo descender si es subensamblaje
                    if (isAsm && recorrerHijos) EntrarHijos(comp, openDocs, rutasVistas, result, nivel + 1);
                    return;
                }
                rutasVistas.Add(rutaNorm);
            }

            // Without a path, the component's Name2 is shown, or «?» when that is null.
            string fn = !string.IsNullOrWhiteSpace(path)
                          ? Path.GetFileNameWithoutExtension(path)
                          : (comp.Name2 ?? "?");

            // Indentación visual del nombre en el árbol
            string prefix = nivel == 0 ? "" : new string(' ', (nivel - 1) * 4) + "└─ ";
            // The prefix computed above indents by level: level 0 gets none, level 1 gets «└─ »,
            // level 2 gets four spaces and then «└─ ». This puts the tree shape into FileName for
            // the grid.
            string nameClean = fn;

            // When no model document is available, properties are not read, and the row keeps the
            // values MetaRow starts with.
            ModelDoc2 compDoc = comp.GetModelDoc2() as ModelDoc2;
            var row = new MetaRow
            {
                FilePath = string.IsNullOrWhiteSpace(path) ? "—" : path,
                FileName = prefix + nameClean,
                Config = string.IsNullOrWhiteSpace(refCfg) ? "—" : refCfg,
                Tipo = isAsm ? "Ensamblaje" : "Pieza",
                IsOpen = !string.IsNullOrWhiteSpace(path) && openDocs.Contains(path),
                Level = nivel,
            };

            if (compDoc != null)
                LeerPropsDoc(compDoc, refCfg, row);

            // Snapshot of the values just read; edits are compared against these originals to
            // decide what is marked modified and what is saved.
            row.OrigPartNumber = row.PartNumber;
            row.OrigDescription = row.Description;
            row.OrigMaterial = row.Material;
            row.OrigRevision = row.Revision;

            // Rows are appended in visit order, which becomes the grid order.
            result.Add(row);

            // Descender a subensamblajes
            if (isAsm && recorrerHijos) EntrarHijos(comp, openDocs, rutasVistas, result, nivel + 1);
        }

        /// <summary>
        /// Processes the direct children of a component at the given level with recursion enabled.
        /// Anything other than an object[] from GetChildren means there is nothing to visit, and an
        /// exception silently stops the remaining children of this component.
        /// </summary>
        private void EntrarHijos(IComponent2 comp, HashSet<string> openDocs,
                                 HashSet<string> rutasVistas, List<MetaRow> result, int nivel)
        {
            try
            {
                var raw = comp.GetChildren();
                if (!(raw is object[] childArr)) return;
                foreach (var co in childArr)
                {
                    if (!(co is IComponent2 child) || child.IsRoot()) continue;
                    ProcesarComp(child, openDocs, rutasVistas, result, nivel, recorrerHijos: true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Validates the folder, lists the files and starts a worker. Every early return re-enables
        /// the load button and hides the progress bar, since CargarComponentes disabled and showed
        /// them.
        /// </summary>
        private void CargarDesdeCarpeta()
        {
            string folder = _txtFolder.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                _lblStatus.Text = "✕ Especifica una carpeta válida.";
                _lblStatus.ForeColor = ClrRed;
                _btnCargar.Enabled = true;
                _progress.Visible = false;
                return;
            }

            // With «Subcarpetas» unchecked, only the folder's own files are listed.
            SearchOption so = _chkSubfolders.Checked
                                ? SearchOption.AllDirectories
                                : SearchOption.TopDirectoryOnly;

            List<string> files;
            try
            {
                files = new List<string>();
                // Parts are added before assemblies, but the sort below interleaves them by full
                // path, ignoring case.
                files.AddRange(Directory.GetFiles(folder, "*.sldprt", so));
                files.AddRange(Directory.GetFiles(folder, "*.sldasm", so));
                // Orden alfanumérico sin distinguir mayúsculas
                files.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Telemetry receives the exception, and the user sees its message in the status
                // label.
                PluginTelemetry.ReportException(ex, "MetadataEditor", "CargarDesdeCarpeta");
                _lblStatus.Text = "✕ Error al leer carpeta: " + ex.Message;
                _lblStatus.ForeColor = ClrRed;
                _btnCargar.Enabled = true;
                _progress.Visible = false;
                return;
            }

            if (files.Count == 0)
            {
                _lblStatus.Text = "No se encontraron archivos .sldprt / .sldasm.";
                _lblStatus.ForeColor = ClrAmber;
                _btnCargar.Enabled = true;
                _progress.Visible = false;
                return;
            }

            // Each processed file advances the bar by one, so its maximum is the file count.
            _progress.Maximum = files.Count;

            var bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.DoWork += (s, e) =>
            {
                var w = (BackgroundWorker)s;
                e.Result = ScanDesdeCarpeta(files, w);
            };
            // ProgressPercentage carries the 1-based count of processed files, so 7 of 20 shows
            // «Leyendo 7 / 20»; Math.Min keeps the bar value within its maximum.
            bw.ProgressChanged += (s, e) =>
            {
                _progress.Value = Math.Min(e.ProgressPercentage, _progress.Maximum);
                _lblStatus.Text = $"⠋ Leyendo {e.ProgressPercentage} / {files.Count}…";
            };
            bw.RunWorkerCompleted += (s, e) => FinalizarCarga(e);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. For each file it reuses the document if SolidWorks already
        /// has it open, otherwise opens it silently and read-only (assemblies lightweight), reads
        /// the properties of its active configuration, and closes only the documents it opened
        /// itself. Every SolidWorks call goes through Invoke to the UI thread, and a file that
        /// cannot be obtained yields no row but still advances progress.
        /// </summary>
        private List<MetaRow> ScanDesdeCarpeta(List<string> files, BackgroundWorker worker)
        {
            var result = new List<MetaRow>();
            HashSet<string> openDocs = null;

            // The open-document set is taken once before the loop, so a document opened or closed
            // during the scan keeps its initial IsOpen state.
            this.Invoke((Action)(() => { openDocs = GetOpenDocPaths(); }));

            for (int i = 0; i < files.Count; i++)
            {
                string path = files[i];
                // The document type is decided from the extension alone.
                bool isAsm = path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase);
                bool isOpenInSW = openDocs != null && openDocs.Contains(path);

                ModelDoc2 doc = null;
                bool weOpened = false;

                var row = new MetaRow
                {
                    FilePath = path,
                    FileName = Path.GetFileNameWithoutExtension(path),
                    Tipo = isAsm ? "Ensamblaje" : "Pieza",
                    IsOpen = isOpenInSW,
                    Level = 0,
                };

                this.Invoke((Action)(() =>
                {
                    try
                    {
                        // Both the set lookup and the path comparison below ignore case.
                        if (isOpenInSW)
                        {
                            // Ya está abierto — recuperar la referencia
                            var open = _swApp.GetDocuments() as object[];
                            if (open != null)
                                foreach (object obj in open)
                                {
                                    if (!(obj is ModelDoc2 m)) continue;
                                    if (string.Equals(m.GetPathName(), path,
                                                      StringComparison.OrdinalIgnoreCase))
                                    { doc = m; break; }
                                }
                        }
                        else
                        {
                            // Abrir en modo silencioso y solo lectura
                            int err = 0, warn = 0;
                            int dt = isAsm
                                ? (int)swDocumentTypes_e.swDocASSEMBLY
                                : (int)swDocumentTypes_e.swDocPART;
                            int opts = (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                                      | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;
                            // Assemblies are loaded lightweight for reading, which is enough to
                            // reach their custom properties.
                            if (isAsm) opts |= (int)swOpenDocOptions_e.swOpenDocOptions_LoadLightweight;

                            doc = _swApp.OpenDoc6(path, dt, opts, "", ref err, ref warn);
                            if (doc != null) weOpened = true;
                        }

                        if (doc != null)
                        {
                            string cfgName = "";
                            // The active configuration's name is both shown in the grid and read
                            // first by LeerPropsDoc; if it cannot be read, the empty name means
                            // only document-level properties are read.
                            try { cfgName = (doc.GetActiveConfiguration() as Configuration)?.Name ?? ""; } catch { }
                            row.Config = string.IsNullOrWhiteSpace(cfgName) ? "—" : cfgName;
                            LeerPropsDoc(doc, cfgName, row);
                        }
                    }
                    catch { }
                }));

                // doc is assigned inside the Invoke delegate; Invoke waits for the delegate to
                // finish, so its value is visible here.
                if (doc != null)
                {
                    row.OrigPartNumber = row.PartNumber;
                    row.OrigDescription = row.Description;
                    row.OrigMaterial = row.Material;
                    row.OrigRevision = row.Revision;
                    result.Add(row);

                    // Documents that were already open before the scan are left open.
                    if (weOpened)
                    {
                        // Volver a hilo de UI para cerrar
                        this.Invoke((Action)(() =>
                        {
                            try { _swApp.CloseDoc(path); } catch { }
                        }));
                    }
                }

                // The count is reported even when the file produced no row.
                worker.ReportProgress(i + 1);
            }
            return result;
        }

        // ── Lee PartNo, Description, Material, Revision ──────────────────────
        // Usa CustomPropertyManager.GetAll3 como fuente principal:
        //   1º → configuración activa  (más específica, gana sobre "")
        //   2º → propiedades de documento (config "")
        // Solo rellena un campo si está vacío (evita que "" sobreescriba "1").
        private static void LeerPropsDoc(ModelDoc2 doc, string cfg, MetaRow row)
        {
            // Each field is filled only while it still holds «—», so the first source with a
            // non-blank value wins, and any exception keeps whatever was read before it.
            try
            {
                // ── 1) Material con IPartDoc (si aplica a pieza) ──────────────
                if (row.Tipo != "Ensamblaje")
                {
                    // For parts, the material assigned through IPartDoc is taken before any custom
                    // property, so a «Material» property is used only when the part has no
                    // assigned material.
                    var part = doc as IPartDoc;
                    if (part != null)
                    {
                        string db = "";
                        string mat = part.GetMaterialPropertyName2(cfg ?? "", out db);
                        if (!string.IsNullOrWhiteSpace(mat)) row.Material = mat;
                    }
                }

                // ── 2) Propiedades personalizadas: cfg activa → props de doc ──
                foreach (string config in new[] { cfg ?? "", "" })
                {
                    try
                    {
                        // With an empty configuration name, both passes of the loop read the
                        // document-level properties.
                        var cpm = doc.Extension.get_CustomPropertyManager(config);
                        if (cpm == null) continue;

                        // Only names with non-blank values are present, and lookups ignore case,
                        // so a property named «PARTNUMBER» matches the candidate «partnumber».
                        var props = ReadAllProperties(cpm);

                        if (row.PartNumber == "—")
                        {
                            // Candidates are tried in the listed order and the first one present
                            // wins: a file with both «Número» and «PartNumber» gives the
                            // PartNumber value. The key stored in the row is the candidate string,
                            // which GuardarFila later writes under.
                            var (key, val) = FindPropWithKey(props, "partnumber", "part number", "part_number", "numero de pieza", "número de pieza", "numero", "número", "no. pieza", "no pieza", "pn", "p/n", "item", "item number", "cod", "codigo", "código", "reference", "referencia", "ref");
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                row.PartNumber = val;
                                row.PartNumberKey = key;
                            }
                        }

                        if (row.Description == "—")
                        {
                            var (key, val) = FindPropWithKey(props, "description", "descripción", "descripcion", "desc", "nombre", "name");
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                row.Description = val;
                                row.DescriptionKey = key;
                            }
                        }

                        if (row.Material == "—")
                        {
                            var (key, val) = FindPropWithKey(props, "material", "mat");
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                row.Material = val;
                                row.MaterialKey = key;
                            }
                        }

                        if (row.Revision == "—")
                        {
                            var (key, val) = FindPropWithKey(props,
                                "revision", "revisión", "rev", "revision number", "numero de revision",
                                "número de revisión", "numero revision", "rev no", "rev.");
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                row.Revision = val;
                                row.RevisionKey = key;
                            }
                        }

                        // Once all four fields are filled, the document-level pass is not needed
                        // and the loop stops.
                        if (row.PartNumber != "—" && row.Description != "—"
                            && row.Material != "—" && row.Revision != "—") break;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Devuelve todos los nombres+valores del CustomPropertyManager en un diccionario.
        /// Usa GetAll3, cuyos valores ya vienen evaluados.
        /// </summary>
        private static Dictionary<string, string> ReadAllProperties(ICustomPropertyManager cpm)
        {
            // Names are compared without case, so if two names differ only in case, the later one
            // overwrites the earlier. Blank names and blank values are left out, so an existing
            // but empty property counts as absent.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                object namesRaw = null, typesRaw = null, valsRaw = null;
                object resolvedRaw = null, linkRaw = null;

                // GetAll3 fills five parallel arrays through its ref parameters; only the names
                // and values arrays are read below.
                cpm.GetAll3(ref namesRaw, ref typesRaw, ref valsRaw, ref resolvedRaw, ref linkRaw);

                var names = namesRaw as object[];
                var vals = valsRaw as object[];

                // With no names array the caller receives an empty dictionary.
                if (names == null) return result;

                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    string val = null;
                    // The values array holds the text with links and expressions evaluated. The
                    // fourth array holds resolve-status codes, not property text.
                    if (vals != null && i < vals.Length)
                        val = vals[i]?.ToString();

                    if (!string.IsNullOrWhiteSpace(val))
                        result[name] = val;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Busca la primera propiedad cuyo nombre coincida (case-insensitive) con
        /// alguno de los candidatos, y devuelve también la clave original encontrada.
        /// </summary>
        private static (string foundKey, string value) FindPropWithKey(Dictionary<string, string> props, params string[] candidates)
        {
            // Returns the candidate as spelled in the list, not the property's stored spelling,
            // together with its value; (null, null) means no candidate matched.
            foreach (string c in candidates)
            {
                if (props.TryGetValue(c, out string val) && !string.IsNullOrWhiteSpace(val))
                    return (c, val);
            }
            return (null, null);
        }

        // ── Callback al terminar la carga ────────────────────────────────────
        private void FinalizarCarga(RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after either scan. The load button is re-enabled whatever the
            // outcome, while preview is enabled only after a load with at least one row.
            _progress.Visible = false;
            _btnCargar.Enabled = true;

            if (e.Error != null)
            {
                _lblStatus.Text = "✕ Error: " + e.Error.Message;
                _lblStatus.ForeColor = ClrRed;
                return;
            }

            // The new list replaces _rows, and FillGrid rebuilds the grid from it so the indices
            // line up again.
            _rows = (List<MetaRow>)e.Result;

            if (_rows.Count == 0)
            {
                _lblStatus.Text = "No se encontraron componentes.";
                _lblStatus.ForeColor = ClrAmber;
                return;
            }

            FillGrid();
            // Five rows with two closed give «✔ 5 componentes cargados · 2 cerrados (se abrirán
            // …)»; with no closed rows, the hint is left out.
            int closedCount = _rows.Count(r => !r.IsOpen);
            string closedHint = closedCount > 0
                                  ? $"  ·  {closedCount} cerrado{(closedCount != 1 ? "s" : "")} (se abrirán en modo silencioso al guardar)"
                                  : "";
            _lblStatus.Text = $"✔  {_rows.Count} componente{(_rows.Count != 1 ? "s" : "")} cargado{(_rows.Count != 1 ? "s" : "")}{closedHint}";
            _lblStatus.ForeColor = ClrGreen;
            _btnPreview.Enabled = true;
        }

        // ── Rellenado del grid ───────────────────────────────────────────────
        private void FillGrid()
        {
            // Adds one grid row per MetaRow, in _rows order and with values in COL_ order, while
            // change handling is suppressed so that the initial values are not recorded as edits.
            _suppressCellChange = true;
            _grid.Rows.Clear();

            foreach (var r in _rows)
            {
                _grid.Rows.Add(
                    r.Incluir,
                    r.PartNumber,
                    r.Description,
                    r.Material,
                    r.Revision,
                    r.Tipo,
                    r.IsOpen ? "✔ Abierto" : "○ Cerrado",
                    r.FileName,
                    r.Config,
                    r.FilePath
                );
            }

            _suppressCellChange = false;
            _grid.Invalidate();
        }

        // ── Refresca los valores editables del grid desde _rows ──────────────
        private void RefreshGridValues()
        {
            // Copies the four editable fields into the grid after a bulk replace, again with
            // change handling suppressed, because BtnApplyReplace has already updated _rows and
            // _modifiedCells itself.
            _suppressCellChange = true;
            for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
            {
                _grid.Rows[i].Cells[COL_PN].Value = _rows[i].PartNumber;
                _grid.Rows[i].Cells[COL_DESC].Value = _rows[i].Description;
                _grid.Rows[i].Cells[COL_MAT].Value = _rows[i].Material;
                _grid.Rows[i].Cells[COL_REV].Value = _rows[i].Revision;
            }
            _suppressCellChange = false;
            _grid.Invalidate();
        }

        // ── Evento CellValueChanged ──────────────────────────────────────────
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressCellChange) return;
            // The header row, index −1, and any row beyond _rows are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;

            // Síncronizar _rows con el valor del grid
            if (e.ColumnIndex == COL_CHK)
            {
                var r = _rows[e.RowIndex];
                object raw = _grid.Rows[e.RowIndex].Cells[COL_CHK].Value;
                // A null or non-bool cell value counts as not included.
                r.Incluir = raw is bool b && b;
            }
            else if (e.ColumnIndex == COL_PN || e.ColumnIndex == COL_DESC ||
                     e.ColumnIndex == COL_MAT || e.ColumnIndex == COL_REV)
            {
                var r = _rows[e.RowIndex];
                // A cleared cell becomes an empty string, which differs from an original «—», so
                // clearing a field that was read as missing still marks it modified.
                string val = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";

                if (e.ColumnIndex == COL_PN)   r.PartNumber = val;
                else if (e.ColumnIndex == COL_DESC) r.Description = val;
                else if (e.ColumnIndex == COL_MAT)  r.Material    = val;
                else                               r.Revision    = val;

                // A description read as «Eje» and edited to «Eje corto» is recorded; editing it
                // back to «Eje» removes the entry, and the save count drops again.
                bool changed = e.ColumnIndex == COL_PN   && val != r.OrigPartNumber   ||
                               e.ColumnIndex == COL_DESC && val != r.OrigDescription  ||
                               e.ColumnIndex == COL_MAT  && val != r.OrigMaterial     ||
                               e.ColumnIndex == COL_REV  && val != r.OrigRevision;

                if (changed) _modifiedCells.Add((e.RowIndex, e.ColumnIndex));
                else         _modifiedCells.Remove((e.RowIndex, e.ColumnIndex));

                UpdateSaveButton();
                // The repaint lets CellFormatting apply or remove the amber style for this row.
                _grid.InvalidateRow(e.RowIndex);
            }
        }

        // ── Color de celdas al formatear ─────────────────────────────────────
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // A modified cell's amber style takes precedence over everything else. Otherwise,
            // closed files are dimmed, assemblies get blue text over the dimmed colour, and the
            // state cell of a closed file turns brown; the checkbox column is left out of the
            // dimming and blue text.
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
            var row = _rows[e.RowIndex];

            if (_modifiedCells.Contains((e.RowIndex, e.ColumnIndex)))
            {
                e.CellStyle.ForeColor = ClrAmber;
                e.CellStyle.BackColor = Color.FromArgb(30, 24, 5);
                e.CellStyle.SelectionBackColor = Color.FromArgb(42, 34, 8);
            }
            else
            {
                if (!row.IsOpen && e.ColumnIndex != COL_CHK)
                {
                    e.CellStyle.BackColor = Color.FromArgb(15, 16, 26);
                    e.CellStyle.ForeColor = Color.FromArgb(180, ClrTextPrim.R, ClrTextPrim.G, ClrTextPrim.B);
                }

                if (row.Tipo == "Ensamblaje" && e.ColumnIndex != COL_CHK)
                    e.CellStyle.ForeColor = ClrBlue;

                if (e.ColumnIndex == COL_STATE && !row.IsOpen)
                    e.CellStyle.ForeColor = Color.FromArgb(160, 120, 60);
            }
        }

        // ── Actualizar botón Guardar ─────────────────────────────────────────
        private void UpdateSaveButton()
        {
            // Counts files rather than cells: edits in two cells of row 3 and one of row 5 give
            // «Guardar en SW (2)». Marks on unticked rows are counted too, while saving uses only
            // ticked rows.
            int rows = _modifiedCells.Select(x => x.row).Distinct().Count();
            _btnSave.Enabled = rows > 0;
            _btnSave.Text = rows > 0 ? $"💾 Guardar en SW  ({rows})" : "💾 Guardar en SW";
        }

        // ── Reemplazo masivo ─────────────────────────────────────────────────
        private void BtnApplyReplace_Click(object sender, EventArgs e)
        {
            if (_rows == null || _rows.Count == 0) return;

            string find    = _txtBuscar.Text;
            string replace = _txtReemplazar.Text;
            bool soloVacios = _chkSoloVacios.Checked;

            // An empty search string is refused, because IndexOf finds it at position 0 in every
            // value.
            if (!soloVacios && string.IsNullOrEmpty(find))
            { AlredexToast.Show(this, "Introduce el texto a buscar, o activa «Solo vacíos».", ToastType.Warning, 3000); return; }

            int fieldIdx = _cbReplaceField.SelectedIndex;  // 0=PartNo, 1=Desc, 2=Material, 3=Rev
            int changed  = 0;

            for (int i = 0; i < _rows.Count; i++)
            {
                // Only ticked rows are touched by the bulk replace.
                if (!_rows[i].Incluir) continue;

                string curVal = GetFieldValue(_rows[i], fieldIdx);
                string newVal;

                // In fill mode a value with content is kept, and an empty, whitespace-only or «—»
                // value is replaced by the Reemplazar text, which may itself be empty.
                if (soloVacios)
                {
                    // Rellenar SOLO si la celda está vacía, solo tiene espacios o «—»
                    if (!string.IsNullOrWhiteSpace(curVal) && curVal != "—") continue;
                    newVal = replace;
                }
                else
                {
                    // Only the first occurrence is replaced: «M6 x M6» with find «m6» and replace
                    // «M8» becomes «M8 x M6».
                    if (curVal.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    newVal = ReplaceIgnoreCase(curVal, find, replace);
                }

                // A match that gives the same text is skipped and not counted, such as find «abc»
                // with replace «ABC» on the value «ABC».
                if (newVal == curVal) continue;

                SetFieldValue(_rows[i], fieldIdx, newVal);

                // Maps the field to its grid column so the modified set uses the same keys as
                // manual cell edits.
                int gridCol = fieldIdx == 0 ? COL_PN :
                              fieldIdx == 1 ? COL_DESC :
                              fieldIdx == 2 ? COL_MAT : COL_REV;

                // A value brought back to its original loses its mark, just as it would with a
                // manual edit.
                if (newVal != GetOrigValue(_rows[i], fieldIdx))
                    _modifiedCells.Add((i, gridCol));
                else
                    _modifiedCells.Remove((i, gridCol));
                // The count includes cells that were brought back to their originals by this
                // click.
                changed++;
            }

            if (changed == 0) { AlredexToast.Show(this, "No se encontraron coincidencias.", ToastType.Info, 3000); return; }
            // The grid is refreshed only when at least one cell changed.
            RefreshGridValues();
            UpdateSaveButton();
            AlredexToast.Show(this, $"{changed} celda{(changed!=1?"s":"")} actualizadas.", ToastType.Success, 3000);
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 selects the revision; GetOrigValue and SetFieldValue
        /// follow the same mapping.
        /// </summary>
        private static string GetFieldValue(MetaRow r, int idx) =>
            idx == 0 ? r.PartNumber : idx == 1 ? r.Description :
            idx == 2 ? r.Material   : r.Revision;

        private static string GetOrigValue(MetaRow r, int idx) =>
            idx == 0 ? r.OrigPartNumber : idx == 1 ? r.OrigDescription :
            idx == 2 ? r.OrigMaterial   : r.OrigRevision;

        private static void SetFieldValue(MetaRow r, int idx, string val)
        {
            if (idx == 0) r.PartNumber  = val;
            else if (idx == 1) r.Description = val;
            else if (idx == 2) r.Material    = val;
            else               r.Revision    = val;
        }

        /// <summary>
        /// Finds the first match ignoring case and splices the replacement in, keeping the rest of
        /// the input's casing; with no match, the input is returned unchanged.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string find, string replace)
        {
            int idx = input.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return input;
            return input.Substring(0, idx) + replace + input.Substring(idx + find.Length);
        }

        // ── Previsualizar ────────────────────────────────────────────────────
        private void BtnPreview_Click(object sender, EventArgs e)
        {
            // The preview lists exactly the rows a save would write: ticked and different from
            // their originals.
            var cambios = GetCambiosPendientes();
            if (cambios.Count == 0) { AlredexToast.Show(this, "No hay cambios pendientes.", ToastType.Info, 3000); return; }

            var sb = new StringBuilder();
            sb.AppendLine("RESUMEN DE CAMBIOS DE METADATA");
            sb.AppendLine(new string('─', 60));
            sb.AppendLine($"  Archivos a modificar : {cambios.Count}");
            int cerrados = cambios.Count(r => !r.IsOpen);
            if (cerrados > 0) sb.AppendLine($"  Cerrados (auto-save)  : {cerrados}");
            sb.AppendLine();

            foreach (var r in cambios)
            {
                sb.AppendLine($"  [{(r.IsOpen ? "Abierto" : "Cerrado")}]  {r.FileName}");
                // Old values are left-aligned in 28 characters, so the arrows line up whenever the
                // old value is shorter than that.
                if (r.PartNumber   != r.OrigPartNumber)
                    sb.AppendLine($"      N° Pieza    : {r.OrigPartNumber,-28} →  {r.PartNumber}");
                if (r.Description  != r.OrigDescription)
                    sb.AppendLine($"      Descripción : {r.OrigDescription,-28} →  {r.Description}");
                if (r.Material     != r.OrigMaterial)
                    sb.AppendLine($"      Material    : {r.OrigMaterial,-28} →  {r.Material}");
                if (r.Revision     != r.OrigRevision)
                    sb.AppendLine($"      Revisión    : {r.OrigRevision,-28} →  {r.Revision}");
                sb.AppendLine();
            }

            // Accepting the preview runs the same save as the button, on the pending changes at
            // that moment.
            using (var dv = new PreviewDialog(sb.ToString(), cambios.Count > 0))
            {
                if (dv.ShowDialog(this) == DialogResult.OK)
                    BtnSave_Click(this, EventArgs.Empty);
            }
        }

        // ── Guardar ──────────────────────────────────────────────────────────
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Collects the pending rows on the UI thread, then a worker walks them and runs
            // GuardarFila for each one through Invoke, so every SolidWorks write happens on the UI
            // thread, one file at a time. The log, errores and ok are captured by the lambdas and
            // read in RunWorkerCompleted once the worker ends.
            var cambios = GetCambiosPendientes();
            if (cambios.Count == 0) { AlredexToast.Show(this, "No hay cambios que guardar.", ToastType.Info, 3000); return; }

            // ── Estado de UI antes de lanzar ──────────────────────────────────
            _btnSave.Enabled    = false;
            _btnPreview.Enabled = false;
            _btnCargar.Enabled  = false;
            _progress.Visible   = true;
            _progress.Maximum   = cambios.Count;
            _progress.Value     = 0;
            _lblStatus.Text     = "⠋ Guardando…";
            _lblStatus.ForeColor = ClrCyan;

            // ── Log de cambios (mutable) ─────────────────────────────────────
            var log     = new List<string>();
            var errores = new List<string>();
            int    ok    = 0;

            log.Add("AlredexTools — Log de metadata masivo");
            log.Add($"Fecha : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            log.Add(new string('─', 60));

            var bw = new BackgroundWorker { WorkerReportsProgress = true };

            // ── DoWork: itera filas y despacha escritura únicamente a UI thread ──
            bw.DoWork += (s, ev) =>
            {
                var worker = (BackgroundWorker)s;
                int done = 0;

                foreach (var row in cambios)
                {
                    string res = "";
                    // Invoke blocks the worker until the row has been processed, so res holds its
                    // result before the check below.
                    this.Invoke((Action)(() => { res = GuardarFila(row, log); }));

                    // ok and errores change only on the worker thread and are read only after it
                    // has finished.
                    if (res == "OK") ok++;
                    else             errores.Add(row.FileName + ": " + res);

                    done++;
                    // The count of processed rows is reported, so 3 of 8 shows «Guardando 3 / 8».
                    worker.ReportProgress(done);
                }
            };

            bw.ProgressChanged += (s, ev) =>
            {
                _progress.Value    = Math.Min(ev.ProgressPercentage, _progress.Maximum);
                _lblStatus.Text    = $"⠋ Guardando {ev.ProgressPercentage} / {cambios.Count}…";
            };

            // ── RunWorkerCompleted: runs en UI thread → puede tocar controles ─────
            bw.RunWorkerCompleted += (s, ev) =>
            {
                _progress.Visible   = false;
                _btnCargar.Enabled  = true;
                _btnPreview.Enabled = true;

                // Escribir log en disco (best-effort)
                try
                {
                    string logDir = "";
                    // The log goes next to the active document in assembly mode, or into the
                    // chosen folder in folder mode. Without an existing directory it is not
                    // written, and any error while writing is ignored.
                    if (_radioAsm.Checked)
                    {
                        string asmPath = (_swApp.ActiveDoc as ModelDoc2)?.GetPathName() ?? "";
                        if (!string.IsNullOrWhiteSpace(asmPath))
                            logDir = Path.GetDirectoryName(asmPath);
                    }
                    else
                    {
                        logDir = _txtFolder.Text.Trim();
                    }
                    if (!string.IsNullOrWhiteSpace(logDir) && Directory.Exists(logDir))
                    {
                        string logFile = Path.Combine(logDir,
                                            $"AlredexTools_Metadata_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                        File.WriteAllLines(logFile, log, Encoding.UTF8);
                    }
                }
                catch { }

                // Mostrar resultado
                if (errores.Count == 0)
                {
                    _lblStatus.Text      = $"✔  {ok} archivo{(ok!=1?"s":"")} actualizado{(ok!=1?"s":"")} correctamente.";
                    _lblStatus.ForeColor = ClrGreen;
                    AlredexToast.Show(this, $"{ok} archivo{(ok!=1?"s":"")} actualizado{(ok!=1?"s":"")}.", ToastType.Success, 3000);
                    // Every file succeeded, so the amber marks are cleared; GuardarFila has
                    // already updated the originals of these rows.
                    _modifiedCells.Clear();
                    UpdateSaveButton();
                }
                else
                {
                    // On any failure the marks stay; a failed row keeps values that differ from
                    // its originals, so it is still pending. The toast lists at most the first
                    // three errors.
                    _lblStatus.Text      = $"⚠  {ok} OK · {errores.Count} error{(errores.Count!=1?"es":"")}. " +
                                           $"Revisa el log.";
                    _lblStatus.ForeColor = ClrAmber;
                    AlredexToast.Show(this,
                                $"{ok} OK · {errores.Count} error{(errores.Count!=1?"es":"")}:\n" +
                                string.Join("\n", errores.Take(3)),
                                ToastType.Warning, 3000);
                }
                _grid.Invalidate();
            };

            bw.RunWorkerAsync();
        }

        // ── Guarda una fila concreta (abre/guarda/cierra o ya está abierta) ──
        private string GuardarFila(MetaRow row, List<string> log)
        {
            // Runs on the UI thread and returns "OK" or an error text, which BtnSave_Click records
            // against the file name.
            try
            {
                ModelDoc2 doc = null;
                bool weOpened = false;

                // A file that is open in SolidWorks is edited in place and not saved here, leaving
                // SolidWorks to show it as modified, as the legend tells the user.
                if (row.IsOpen)
                {
                    var open = _swApp.GetDocuments() as object[];
                    if (open != null)
                        foreach (object obj in open)
                        {
                            if (!(obj is ModelDoc2 m)) continue;
                            if (string.Equals(m.GetPathName(), row.FilePath, StringComparison.OrdinalIgnoreCase))
                            { doc = m; break; }
                        }
                }
                else
                {
                    int err = 0, warn = 0;
                    bool asm = row.FilePath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase);
                    int dt = asm ? (int)swDocumentTypes_e.swDocASSEMBLY : (int)swDocumentTypes_e.swDocPART;
                    // Closed files are opened silently but not read-only, unlike during loading,
                    // because they are saved afterwards.
                    int opts = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
                    if (asm) opts |= (int)swOpenDocOptions_e.swOpenDocOptions_LoadLightweight;
                    doc = _swApp.OpenDoc6(row.FilePath, dt, opts, "", ref err, ref warn);
                    if (doc != null) weOpened = true;
                }

                // An open file that is no longer among the documents, or a file that fails to
                // open, ends here unchanged.
                if (doc == null) return "No se pudo acceder al archivo";

                // Siempre propiedades de documento (config = "") — no depende de cfg activa
                var cpm = doc.Extension.get_CustomPropertyManager("");
                if (cpm == null) return "No se pudo acceder al ICustomPropertyManager";

                // The non-short-circuit & runs all four writes even after one fails, so written is
                // true only if every write succeeded. Unchanged fields return true without writing
                // anything.
                bool written = WriteIfChanged(cpm, log, row.FileName, row.PartNumberKey, "PartNumber", row.PartNumber, row.OrigPartNumber)
                    & WriteIfChanged(cpm, log, row.FileName, row.DescriptionKey, "Description", row.Description, row.OrigDescription)
                    & WriteIfChanged(cpm, log, row.FileName, row.MaterialKey, "Material", row.Material, row.OrigMaterial)
                    & WriteIfChanged(cpm, log, row.FileName, row.RevisionKey, "Revision", row.Revision, row.OrigRevision);

                if (weOpened)
                {
                    int sErr = 0, sWarn = 0;
                    // A failed save still closes the document; the row then reports the error and
                    // keeps its changes pending.
                    bool saved = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref sErr, ref sWarn);
                    // The document is closed right after the save call, before its result is
                    // checked.
                    _swApp.CloseDoc(row.FilePath);
                    if (!saved || sErr != 0)
                    {
                        log.Add($"  {row.FileName}  :  ERROR — no se guardó (error {sErr})");
                        return "No se pudo guardar el archivo (error " + sErr + ")";
                    }
                }
                // Write failures are reported only after the save, so the values that were written
                // still reach the file.
                if (!written) return "No se pudieron escribir todas las propiedades";

                // Actualizar referencias "orig" para reconocer que ya están guardados
                row.OrigPartNumber = row.PartNumber;
                row.OrigDescription = row.Description;
                row.OrigMaterial = row.Material;
                row.OrigRevision = row.Revision;

                return "OK";
            }
            catch (Exception ex)
            {
                // Exceptions become an error string, so one bad file does not stop the rest of the
                // batch.
                PluginTelemetry.ReportException(ex, "MetadataEditor", "GuardarFila");
                return "Excepción: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes one field as a text custom property, replacing any existing value, and logs it as
        /// «[key] file : old → new». It returns false only when Add3 throws.
        /// </summary>
        private static bool WriteIfChanged(ICustomPropertyManager cpm, List<string> log,
                                            string fileName, string existingKey, string defaultKey,
                                            string newVal, string origVal)
        {
            if (newVal == origVal) return true;
            // Usar la clave original si existe (p.ej. "PART NUMBER"), si no, usar la clave por defecto
            string keyToUse = string.IsNullOrWhiteSpace(existingKey) ? defaultKey : existingKey;
            // The «—» placeholder is stored as an empty value, not as the dash character.
            string writeVal = newVal == "—" ? "" : newVal;
            try
            {
                cpm.Add3(keyToUse,
                    (int)swCustomInfoType_e.swCustomInfoText,
                    writeVal,
                    (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                log.Add($"  [{keyToUse}]  {fileName}  :  {origVal}  →  {newVal}");
                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "MetadataEditor", "WriteIfChanged");
                log.Add($"  [{keyToUse}]  {fileName}  :  ERROR — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rows that are ticked and differ from their originals in at least one of the four fields;
        /// both preview and save work from this list.
        /// </summary>
        private List<MetaRow> GetCambiosPendientes() =>
            _rows.Where(r => r.Incluir && (
                r.PartNumber != r.OrigPartNumber ||
                r.Description != r.OrigDescription ||
                r.Material != r.OrigMaterial ||
                r.Revision != r.OrigRevision)).ToList();

        // ── Helper: rutas de todos los docs abiertos en la sesión ────────────
        private HashSet<string> GetOpenDocPaths()
        {
            // Case-insensitive set of paths for every document SolidWorks reports, with a null
            // path stored as an empty string. If enumeration fails, the set holds only what was
            // added before the failure, and the missing files count as closed.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var all = _swApp.GetDocuments() as object[];
                if (all != null)
                    foreach (object obj in all)
                        if (obj is ModelDoc2 m) set.Add(m.GetPathName() ?? "");
            }
            catch { }
            return set;
        }

        // ── Cabecera ─────────────────────────────────────────────────────────
        private void PaintHeader(object sender, PaintEventArgs e)
        {
            var hdr = sender as Panel;
            var rect = hdr?.ClientRectangle ?? Rectangle.Empty;
            // _radioAsm is checked for null because the header panel is created before the radio.
            var sub = _radioAsm != null && _radioAsm.Checked
                              ? "Editor de Metadata · Ensamblaje"
                              : "Editor de Metadata · Carpeta";
            AlredexFormTheme.PaintHeader(e.Graphics, rect, sub);
        }

        private static Button MakeBtn(string text, int x, int y, int w, int h,
                                       Color bg, Color fg)
        {
            return AlredexFormTheme.CreateActionButton(text, x, y, w, h, bg, fg, FntSmall);
        }

        private static Label MakeLbl(string text, int x, int y) => new Label
        {
            Text = text,
            Font = FntSmall,
            ForeColor = ClrTextSec,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(x, y)
        };

        /// <summary>
        /// def is the initial text of the box.
        /// </summary>
        private static TextBox MakeTxt(int x, int y, int w, string def) => new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(w, 22),
            Font = FntNormal,
            BackColor = Color.FromArgb(22, 24, 38),
            ForeColor = ClrTextPrim,
            BorderStyle = BorderStyle.FixedSingle,
            Text = def
        };

        /// <summary>
        /// DropDownList prevents typed entries, so SelectedIndex always refers to one of the listed
        /// fields.
        /// </summary>
        private static ComboBox MakeCbo(int x, int y, int w) => new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = FntNormal,
            BackColor = Color.FromArgb(22, 24, 38),
            ForeColor = ClrTextPrim,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(x, y),
            Size = new Size(w, 24),
            DropDownWidth = w
        };
    }
}
