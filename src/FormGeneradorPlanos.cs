/*
 * Windows Forms dialog that takes the active SolidWorks part or assembly, lists the models to
 * draw, and lets the user choose drawing templates, file naming and output options. The
 * constructor reads the active document once into read-only fields, sizes the window from the
 * screen, and then builds the controls, loads settings, fills the template choices and fills the
 * component grid in a fixed order. RecargarComponentes rebuilds _components and the grid rows
 * together, one row per model, and takes each row's template label from the template resolution
 * helpers. Handlers such as template browsing and the "without drawing" button feed back into that
 * grid.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace GarsaLor
{
    /// <summary>
    /// Formulario principal de Drawing Creator.
    /// Puede ejecutarse sobre Ensamblaje (genera múltiples planos)
    /// o sobre Pieza (genera un único plano).
    /// </summary>
    public partial class FormGeneradorPlanos : Form
    {
        /// <summary>
        /// Host application, active document and the values derived from it are captured once in
        /// the constructor and never reassigned, so the form stays bound to the document that was
        /// active when it opened.
        /// </summary>
        private readonly SldWorks                    _swApp;
        private readonly ModelDoc2                   _model;
        private readonly string                      _docName;
        private readonly string                      _docPath;
        private readonly string[]                    _configNames;
        private readonly bool                        _isAssembly;
        private bool                                 _generating     = false;
        /// <summary>
        /// Filled by InitializeViews in the constructor, which runs before the controls are
        /// created.
        /// </summary>
        private List<ViewDefinition>                 _views;           // vistas calculadas en tiempo de apertura
        private bool                                 _autoSaveWired;
        private bool                                 _isApplyingSettings;

        [DllImport("user32.dll")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        // ── Arrastre de ventana (form sin borde) ──────────────────────────────────
        private Point _dragOffset = Point.Empty;
        private bool _isDragging = false;

        // ── Constantes de layout ──────────────────────────────────────────────────
        private int W { get => _layoutWidth; }        // ancho cliente actual (sin borde), calculado en constructor
        /// <summary>
        /// Left margin in pixels; W supplies the matching usable width from _layoutWidth.
        /// </summary>
        private const int MX = 16;                    // margen horizontal izquierdo
        private const int TileW = 48;
        private const int TileH = 24;

        // ── Controles ────────────────────────────────────────────────────────────
        private ComboBox         _cbConfig;
        private TextBox          _txtTemplate;
        private Button           _btnBrowseTemplate;
        private ComboBox         _cbPreviewOrientation;
        private ComboBox         _cbGlobalScale;
        private Panel            _panelViews;
        private DataGridView     _dgvComponents;
        private RadioButton      _rbNomDoc, _rbNomConfig, _rbNumPieza;
        private RadioButton      _rbTodo, _rbSoloNivel, _rbSoloPiezas;
        private CheckBox         _chkMismaPlantilla;
        private ComboBox         _cbTplAsm, _cbTplPieza;
        private CheckBox         _chkSobreescribir;
        private CheckBox         _chkToolBox;
        private CheckBox         _chkSaveSlddrw;
        private CheckBox         _chkExportPdf;
        private CheckBox         _chkExportDxf;
        private CheckBox         _chkExportDwg;
        private CheckBox         _chkOpenAfter;
        private CheckBox         _chkGenerarLogExport;
        private TextBox          _txtOutputFolder;
        private Button           _btnBrowseOutput;
        private Button           _btnGenerate;
        private Button           _btnResetPositions;
        private Button           _btnClose;
        private Label            _lblStatus;
        private Panel            _panelPreview;
        private Button           _btnAnnotationOptions;
        private ToolStripDropDown _annotationDropDown;
        private ToolTip          _annotationToolTip;
        private CheckBox         _annoMarkedBtn;
        private CheckBox         _annoNotMarkedBtn;
        private CheckBox         _annoInstanceCountBtn;
        private CheckBox         _annoToleranceBtn;
        private CheckBox         _annoHoleProfileBtn;
        private CheckBox         _annoHoleLocationBtn;
        private CheckBox         _annoHoleCalloutBtn;
        private CheckBox         _annoUseSketchPlacementChk;

        /// <summary>
        /// Holds the view checkboxes created for the views panel.
        /// </summary>
        private readonly List<CheckBox> _viewChecks = new List<CheckBox>();

        /// <summary>
        /// Kept in step with _dgvComponents: RecargarComponentes clears both together and adds one
        /// ComponentRow for each grid row, in the same order, so index i in this list describes
        /// grid row i.
        /// </summary>
        private readonly List<ComponentRow> _components = new List<ComponentRow>();
        /// <summary>
        /// These key sets compare case-insensitively, so paths or titles that differ only in letter
        /// case count as the same entry.
        /// </summary>
        private readonly HashSet<string>    _savedComponentSelectionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string>    _autoOpenedModelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string>    _autoOpenedModelTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int    _dragViewIdx = -1;

        private const string OrientationHorizontal = "H";
        private const string OrientationVertical = "V";

        /// <summary>
        /// Annotation options start with "marked for drawing" and sketch placement turned on and
        /// every other option off; the annotation popup is synchronised from these fields before it
        /// is shown.
        /// </summary>
        private bool _annoMarkedForDrawing = true;
        private bool _annoNotMarkedForDrawing;
        private bool _annoInstanceCounts;
        private bool _annoToleranced;
        private bool _annoUseSketchPlacement = true;
        private bool _annoHoleWizardProfile;
        private bool _annoHoleWizardLocation;
        private bool _annoHoleCallout;

        private const int ResourceGuardGdiThreshold = 9200;
        /// <summary>
        /// The 24L literal forces long arithmetic: 24 × 1024 × 1024 × 1024 = 25,769,803,776, which
        /// would overflow a 32-bit int.
        /// </summary>
        private const long ResourceGuardPrivateBytesThreshold = 24L * 1024 * 1024 * 1024;
        private const int ResourceGuardGcInterval = 4;

        // Origen del número de pieza en la lista de materiales
        private const int BomPartNoDocumentName      = 2;
        private const int BomPartNoConfigurationName = 1;
        private const int BomPartNoAlternateName     = 4;

        /// <summary>
        /// Both sizes are computed once in the constructor from the primary screen's working area.
        /// </summary>
        private readonly int _initialClientHeight;
        private readonly int _layoutWidth;

        private System.ComponentModel.IContainer components = null;

        public FormGeneradorPlanos(SldWorks swApp)
        {
            // The constructor fails immediately on a null application, on no active document, or
            // on a document that is neither a part nor an assembly, so every other member can
            // assume _model is a part or an assembly.
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _model = ((ISldWorks)_swApp).ActiveDoc as ModelDoc2;
            if (_model == null)
                throw new InvalidOperationException("No hay ningun documento activo.");

            int docType = _model.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART &&
                docType != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException("Solo disponible para Piezas (.SLDPRT) y Ensamblajes (.SLDASM).");

            _isAssembly = (docType == (int)swDocumentTypes_e.swDocASSEMBLY);
            _docPath    = _model.GetPathName() ?? "";
            // For a saved model the name is the file name without extension; the title and
            // "Documento" are the fallbacks.
            _docName    = Path.GetFileNameWithoutExtension(_docPath) ?? _model.GetTitle() ?? "Documento";

            // ── Layout responsivo: calculamos el tamaño óptimo respetando el área
            //    útil (sin barra de tareas).
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            // Ventana amplia por defecto. El ensamblaje, por tener más
            // componentes en el grid inferior, arranca un poco más alto.
            const int desiredWidth  = 1220;
            // Worked example: on a 1920×1040 working area an assembly gets width min(1220,
            // max(1020, 1880)) = 1220 and height min(900, max(700, 920)) = 900. On a 1280×720 area
            // the height becomes min(900, max(700, 600)) = 700, so 1020 and 700 are floors even
            // when the screen is smaller.
            int       desiredHeight = _isAssembly ? 900 : 820;
            _layoutWidth        = Math.Min(desiredWidth,  Math.Max(1020, wa.Width - 40));
            _initialClientHeight = Math.Min(desiredHeight, Math.Max(700,  wa.Height - 120));

            // Configuraciones
            object[] rawCfgs = _model.GetConfigurationNames() as object[];
            // Null entries from the configuration list are dropped, and an empty or missing list
            // becomes a single "Default" entry, so _configNames always has at least one element
            // and PopulateConfigCombo can index it safely.
            List<string> cfgList = new List<string>();
            if (rawCfgs != null)
            {
                foreach (object c in rawCfgs)
                    if (c != null) cfgList.Add(c.ToString());
            }
            if (cfgList.Count == 0) cfgList.Add("Default");
            _configNames = cfgList.ToArray();

            // The view definitions are computed before the controls are built.
            InitializeViews();
            InitializeComponent();
            TryApplyWindowIcon();
            EnableRedrawOptimizations();
            this.Resize += (s, e) =>
            {
                _panelPreview?.Invalidate();
                _panelViews?.Invalidate();
            };

            // The calls from here on use controls such as _cbConfig and _panelViews without null
            // checks, so they must stay after InitializeComponent.
            PopulateConfigCombo();
            BuildViewCheckboxes();
            _panelViews.SizeChanged += (s, e) => RebuildViewCheckboxes();
            DetectDefaultTemplate();
            SetDefaultOutputFolder();
            // Settings are loaded before the template selectors and the component grid are filled,
            // because InitializeTemplateSelectors reads AlredexSettings and the grid rows depend
            // on the naming radios and template combos.
            LoadSettings();

            InitializeTemplateSelectors();
            LoadAssemblyComponents();
            // Runs last, after every loading step above has already set the controls.
            WireAutoSaveEvents();
        }

        private void TryApplyWindowIcon()
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(pluginDir)) return;
                string iconPath = Path.Combine(pluginDir, "AlredexToolsIcon.ico");
                if (!File.Exists(iconPath)) return;
                // The file icon is disposed when the using block ends, so the form keeps a clone.
                // Any failure while loading it is ignored and the form keeps its default icon.
                using (Icon ico = new Icon(iconPath))
                {
                    Icon = (Icon)ico.Clone();
                }
                ShowIcon = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// An extra extended window style is OR-ed into the creation parameters; it takes effect
        /// when the window handle is created.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        private void EnableRedrawOptimizations()
        {
            // Reduce parpadeo durante redimensionamiento en WinForms.
            SetStyle(
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            // UpdateStyles applies the style bits set just above to the existing window.
            UpdateStyles();

            // Mejora de pintado en contenedores densos del panel de vistas.
            TryEnableControlDoubleBuffer(_panelViews);
            TryEnableControlDoubleBuffer(_panelPreview);
            TryEnableControlDoubleBuffer(_dgvComponents);
        }

        private static void TryEnableControlDoubleBuffer(Control ctrl)
        {
            if (ctrl == null) return;
            try
            {
                // DoubleBuffered is a protected property of Control, so it can only be set on
                // another control through reflection with NonPublic binding. Null controls and a
                // missing property are skipped.
                PropertyInfo pi = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return;
                pi.SetValue(ctrl, true, null);
            }
            catch
            {
                // Si la plataforma bloquea el ajuste, mantenemos pintado estándar.
            }
        }




        // ─────────────────────────────────────────────────
        //  CARGA INICIAL
        // ─────────────────────────────────────────────────

        private void PopulateConfigCombo()
        {
            foreach (string cfg in _configNames) _cbConfig.Items.Add(cfg);
            // If there is no active configuration, or its name is not in _configNames, the combo
            // falls back to the first entry.
            string active = (_model.GetActiveConfiguration() as Configuration)?.Name ?? _configNames[0];
            int idx = Array.IndexOf(_configNames, active);
            _cbConfig.SelectedIndex = idx >= 0 ? idx : 0;
        }

        private void SetDefaultOutputFolder()
        {
            // An unsaved document has an empty path, so its output folder falls back to the user's
            // Personal (Documents) folder.
            string defaultFolder = string.IsNullOrWhiteSpace(_docPath)
                ? ""
                : Path.GetDirectoryName(_docPath);

            _txtOutputFolder.Text = string.IsNullOrWhiteSpace(defaultFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                : defaultFolder;
        }

        private void InitializeTemplateSelectors()
        {
            // Only assemblies use the per-type template combos; for a part this returns
            // immediately.
            if (!_isAssembly) return;
            var settings = AlredexSettings.Current.GeneradorPlanos;

            // Candidates are added in order: current template text, the SolidWorks default drawing
            // template, files in the document templates folder, and then the saved templates with
            // select=true. The first valid candidate becomes the selection only if nothing is
            // selected yet, and the saved ones override it.
            AddTemplateCandidateToCombos(_txtTemplate?.Text, false);
            AddTemplateCandidateToCombos(GetDefaultDrawingTemplate(), false);
            foreach (string found in DiscoverTemplateCandidates())
                AddTemplateCandidateToCombos(found, false);
            AddTemplateCandidateToCombos(settings.TemplateAssembly, true);
            AddTemplateCandidateToCombos(settings.TemplatePart, true);

            // Adding the saved templates with select=true selects each of them in both combos, so
            // the part template ends up selected in the assembly combo too. These two calls put
            // each combo back on its own saved template.
            if (!string.IsNullOrWhiteSpace(settings.TemplateAssembly))
                SelectTemplateInCombo(_cbTplAsm, settings.TemplateAssembly);
            if (!string.IsNullOrWhiteSpace(settings.TemplatePart))
                SelectTemplateInCombo(_cbTplPieza, settings.TemplatePart);

            // Fallback: if no saved template matched, the first entry of a non-empty combo is
            // selected.
            if (_cbTplAsm != null && _cbTplAsm.SelectedIndex < 0 && _cbTplAsm.Items.Count > 0)
                _cbTplAsm.SelectedIndex = 0;
            if (_cbTplPieza != null && _cbTplPieza.SelectedIndex < 0 && _cbTplPieza.Items.Count > 0)
                _cbTplPieza.SelectedIndex = 0;

            if (_chkMismaPlantilla != null) _chkMismaPlantilla.Checked = settings.UseSameTemplate;
            if (_chkSobreescribir  != null) _chkSobreescribir.Checked  = settings.OverwriteExisting;
            // When one template is used for everything, the per-type combos are disabled, since
            // ResolveTemplatePathForModel then ignores them.
            if (_chkMismaPlantilla != null && _cbTplAsm != null && _cbTplPieza != null)
            {
                bool same = _chkMismaPlantilla.Checked;
                _cbTplAsm.Enabled  = !same;
                _cbTplPieza.Enabled = !same;
            }
        }

        private IEnumerable<string> DiscoverTemplateCandidates()
        {
            var folders = new List<string>();
            // The search covers only the SolidWorks document templates location, read from the
            // user preference, and does not look in subfolders.
            AddFolder(folders, GetFolder(_swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swFileLocationsDocumentTemplates)));
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder)) continue;
                // This is a lazy iterator: the folders are read only while the caller enumerates,
                // and any IO error is raised inside that loop.
                foreach (string path in Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly))
                    if (IsDrawingTemplateFile(path)) yield return path;
            }
        }

        private static bool IsDrawingTemplateFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string ext = Path.GetExtension(path);
            // The extension check ignores case, so ".DRWDOT" matches. A path with no extension
            // returns an empty string and is rejected.
            return ext.Equals(".drwdot", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".slddrt", StringComparison.OrdinalIgnoreCase);
        }

        private string GetDefaultDrawingTemplate()
        {
            try
            {
                string path = _swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
                // Returns an empty string when the preference points to a missing file or the call
                // throws, so callers only need to test for empty.
                return File.Exists(path) ? path : "";
            }
            catch
            {
                return "";
            }
        }

        private void AddTemplateCandidateToCombos(string path, bool select)
        {
            AddTemplateOption(_cbTplAsm, path, select);
            AddTemplateOption(_cbTplPieza, path, select);
        }

        private void AddTemplateOption(ComboBox combo, string path, bool select)
        {
            if (combo == null || string.IsNullOrWhiteSpace(path)) return;
            // A candidate is accepted only if it exists on disk and has a drawing template
            // extension; anything else is silently ignored.
            if (!File.Exists(path) || !IsDrawingTemplateFile(path)) return;

            string full;
            try { full = Path.GetFullPath(path); }
            catch { return; }

            // Duplicates are detected by full path without regard to case, so "C:\T\a.drwdot" and
            // "c:\t\A.DRWDOT" give a single entry. When it is already present, select only changes
            // the selection.
            foreach (object item in combo.Items)
            {
                TemplateOption existing = item as TemplateOption;
                if (existing != null && string.Equals(existing.FullPath, full, StringComparison.OrdinalIgnoreCase))
                {
                    if (select) combo.SelectedItem = item;
                    return;
                }
            }

            var option = new TemplateOption
            {
                DisplayName = Path.GetFileNameWithoutExtension(full),
                FullPath = full
            };
            combo.Items.Add(option);
            // A new option is selected when asked, or when the combo has no selection yet, so the
            // first accepted candidate becomes the default.
            if (select || combo.SelectedIndex < 0) combo.SelectedItem = option;
        }

        private void SelectTemplateInCombo(ComboBox combo, string path)
        {
            if (combo == null || string.IsNullOrWhiteSpace(path)) return;
            string full;
            try { full = Path.GetFullPath(path); }
            catch { return; }

            // Only selects an existing entry; a path that is not listed leaves the selection
            // unchanged.
            foreach (object item in combo.Items)
            {
                TemplateOption option = item as TemplateOption;
                if (option != null && string.Equals(option.FullPath, full, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        private string GetSelectedTemplatePath(ComboBox combo)
        {
            TemplateOption option = combo?.SelectedItem as TemplateOption;
            // Returns an empty string when nothing is selected or when the selected file has been
            // deleted since it was added.
            return option != null && File.Exists(option.FullPath) ? option.FullPath : "";
        }

        private string ResolveTemplatePathForModel(string modelPath, string fallbackTemplate)
        {
            // Fallback order: the given template if it exists, otherwise the SolidWorks default
            // drawing template, which may itself be empty.
            string fallback = File.Exists(fallbackTemplate) ? fallbackTemplate : GetDefaultDrawingTemplate();
            // When the shared-template box is checked, or absent as it is for parts, every model
            // gets the fallback.
            if (_chkMismaPlantilla == null || _chkMismaPlantilla.Checked) return fallback;

            // Only a .sldasm extension uses the assembly combo; every other path, including an
            // empty one, uses the part combo. A selection whose file no longer exists drops back
            // to the fallback.
            string selected = Path.GetExtension(modelPath ?? "").Equals(".sldasm", StringComparison.OrdinalIgnoreCase)
                ? GetSelectedTemplatePath(_cbTplAsm)
                : GetSelectedTemplatePath(_cbTplPieza);
            return File.Exists(selected) ? selected : fallback;
        }

        private string ResolveTemplateLabelForModel(string modelPath)
        {
            string path = ResolveTemplatePathForModel(modelPath, _txtTemplate?.Text?.Trim() ?? "");
            // When no template resolves, the grid shows "Predeterminado" instead of an empty cell.
            return string.IsNullOrWhiteSpace(path) ? "Predeterminado" : Path.GetFileNameWithoutExtension(path);
        }

        private void BrowseAndAddTemplate(ComboBox target)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Seleccionar plantilla de plano";
                dlg.Filter = "Plantillas SolidWorks (*.slddrt;*.drwdot)|*.slddrt;*.drwdot|Todos (*.*)|*.*";
                dlg.RestoreDirectory = true;

                // The dialog opens in the folder of the template currently selected in that combo,
                // if the folder still exists.
                string selected = GetSelectedTemplatePath(target);
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    string dir = Path.GetDirectoryName(selected);
                    if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
                }

                if (dlg.ShowDialog() != DialogResult.OK) return;

                // Adding with select=true makes the chosen file the combo's selection even if it
                // was already listed. The grid is then rebuilt so its Formato column shows the new
                // template.
                AddTemplateOption(target, dlg.FileName, true);
                RecargarComponentes();
            }
        }

        private void BtnAddTemplateAsm_Click(object sender, EventArgs e) => BrowseAndAddTemplate(_cbTplAsm);
        private void BtnAddTemplatePieza_Click(object sender, EventArgs e) => BrowseAndAddTemplate(_cbTplPieza);

        private void LoadAssemblyComponents()
        {
            if (_dgvComponents == null) return;
            RecargarComponentes();
        }

        private void RecargarComponentes()
        {
            if (_dgvComponents == null) return;

            // Both collections are cleared together so their indices keep matching.
            _components.Clear();
            _dgvComponents.Rows.Clear();

            // Part mode: the grid gets a single row for the part itself, checked by default.
            if (!_isAssembly)
            {
                string rutaDoc = _model.GetPathName() ?? "";
                // An unsaved part has no path, so its name comes from the title or "Modelo". It
                // then has no drawing path, and ExistePlano is false.
                string nomDoc = !string.IsNullOrWhiteSpace(rutaDoc) ? Path.GetFileName(rutaDoc) : (_model.GetTitle() ?? "Modelo");
                string sinExt = Path.GetFileNameWithoutExtension(nomDoc);

                string cfg = "";
                string numBase = sinExt;
                string desc = "";
                try
                {
                    var activeCfg = _model.GetActiveConfiguration() as Configuration;
                    if (activeCfg != null)
                    {
                        cfg = activeCfg.Name ?? "";
                        desc = activeCfg.Description ?? "";
                        int src = activeCfg.BOMPartNoSource;
                        // The part number follows the configuration's BOM part number source:
                        // document name, configuration name or alternate name. Any other source
                        // value, or an exception from the API, leaves the file name.
                        if (src == BomPartNoDocumentName) numBase = sinExt;
                        else if (src == BomPartNoConfigurationName) numBase = activeCfg.Name;
                        else if (src == BomPartNoAlternateName) numBase = activeCfg.AlternateName ?? sinExt;
                    }
                }
                catch { }

                string nombreGuardado = ResolveNombreGuardado(sinExt, cfg, numBase);
                // The expected drawing sits in the model's folder as NombreGuardado + ".SLDDRW".
                // For example, "C:\P\Base.SLDPRT" with part number "B-01" under the part number
                // radio gives "C:\P\B-01.SLDDRW".
                string slddrw = string.IsNullOrWhiteSpace(rutaDoc) ? "" : Path.Combine(Path.GetDirectoryName(rutaDoc) ?? "", nombreGuardado + ".SLDDRW");
                bool existe = !string.IsNullOrWhiteSpace(slddrw) && File.Exists(slddrw);
                string plantilla = ResolveTemplateLabelForModel(rutaDoc);

                var rowSingle = new ComponentRow
                {
                    NombreArchivo = nomDoc,
                    Config        = cfg,
                    NumPieza      = numBase,
                    Descripcion   = desc,
                    Formato       = plantilla,
                    ExistePlano   = existe,
                    NombreGuardado= nombreGuardado,
                    Ruta          = rutaDoc
                };
                _components.Add(rowSingle);

                int idxSingle = _dgvComponents.Rows.Add(new object[]
                {
                    true,
                    rowSingle.NombreArchivo,
                    rowSingle.Config,
                    rowSingle.NumPieza,
                    rowSingle.Descripcion,
                    rowSingle.Formato,
                    existe ? "SI" : "NO",
                    rowSingle.NombreGuardado,
                    rowSingle.Ruta
                });

                // Amber marks a row whose drawing already exists and green one that still needs
                // it.
                _dgvComponents.Rows[idxSingle].Cells["existe"].Style.ForeColor = existe ? ClrAmber : ClrGreen;

                ApplySavedComponentSelections(defaultCheckedForPart: true);
                UpdateCompLabel();
                return;
            }

            // Missing radios or checkboxes count as unchecked, so the default is the full tree
            // with Toolbox parts filtered out.
            bool soloNivel  = _rbSoloNivel?.Checked  ?? false;
            bool soloPiezas = _rbSoloPiezas?.Checked ?? false;
            bool toolbox    = _chkToolBox?.Checked   ?? false;
            // seenPath and orderedPaths hold each model path once in collection order, while
            // seenVistosComps stops the same component from being visited twice.
            var seenPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var orderedPaths = new List<string>();
            var seenVistosComps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Incluir el propio ensamblaje salvo en el modo "solo piezas".
            if (!soloPiezas)
                RegistrarRutaPlanos(_model.GetPathName(), seenPath, orderedPaths);

            // Top level only: GetComponents(true) returns just the direct children of the
            // assembly. A component with an empty key is still registered, because it cannot be
            // checked for duplicates.
            if (soloNivel)
            {
                var asmRoot = _model as AssemblyDoc;
                object[] rootComps = asmRoot?.GetComponents(true) as object[];
                if (rootComps != null)
                {
                    foreach (object rc in rootComps)
                    {
                        if (rc is Component2 c0 && !c0.IsRoot())
                        {
                            string key = GenerarClaveComponente(c0);
                            if (string.IsNullOrWhiteSpace(key) || seenVistosComps.Add(key))
                                RegistrarRutaPlanos(c0.GetPathName(), seenPath, orderedPaths);
                        }
                    }
                }
            }
            else
            {
                // Preferir el árbol visual; si no da resultado, el FeatureManager y,
                // como último recurso, todos los componentes del ensamblaje.
                bool recolectado = RecolectarDesdeArbolVisual(_model, seenPath, orderedPaths, seenVistosComps);
                // Each fallback runs only when the previous method collected nothing;
                // GetComponents(false) returns components at every level.
                if (!recolectado)
                    recolectado = RecolectarDesdeFeatureManager(_model, seenPath, orderedPaths, seenVistosComps);
                if (!recolectado)
                {
                    var asmAll = _model as AssemblyDoc;
                    object[] allComps = asmAll?.GetComponents(false) as object[];
                    if (allComps != null)
                    {
                        foreach (object ac in allComps)
                        {
                            if (ac is Component2 comp)
                                ProcesarComponentePlanos(comp, seenPath, orderedPaths, seenVistosComps);
                        }
                    }
                }
            }

            foreach (string path in orderedPaths)
            {
                // The extension is lowercased, so ".SLDASM" is also skipped in parts-only mode.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (soloPiezas && ext == ".sldasm") continue;

                // The Toolbox filter can only check documents already open in the session; a model
                // that is not open is never identified as Toolbox and stays in the list.
                if (!toolbox)
                {
                    try
                    {
                        var compDoc = _swApp.GetOpenDocumentByName(path) as ModelDoc2;
                        if (compDoc != null)
                        {
                            int ptype = compDoc.Extension.ToolboxPartType;
                            if (ptype != (int)swToolboxPartType_e.swNotAToolboxPart)
                                continue;
                        }
                    }
                    catch { }
                }

                string   nomArchivo = Path.GetFileName(path);
                string   sinExt     = Path.GetFileNameWithoutExtension(path);
                string   cfg        = "";
                string   numBase    = sinExt;
                string   desc       = "";

                try
                {
                    // Configuration, description and part number come only from documents open in
                    // the session; for the others cfg stays empty and the part number stays the
                    // file name.
                    var doc = _swApp.GetOpenDocumentByName(path) as ModelDoc2;
                    if (doc != null)
                    {
                        var activeCfg = doc.GetActiveConfiguration() as Configuration;
                        if (activeCfg != null)
                        {
                            cfg  = activeCfg.Name;
                            desc = activeCfg.Description ?? "";
                            int src = activeCfg.BOMPartNoSource;
                            if (src == BomPartNoDocumentName)
                                numBase = sinExt;
                            else if (src == BomPartNoConfigurationName)
                                numBase = activeCfg.Name;
                            else if (src == BomPartNoAlternateName)
                                numBase = activeCfg.AlternateName ?? sinExt;
                        }
                    }
                }
                catch { }

                string nombreGuardado = ResolveNombreGuardado(sinExt, cfg, numBase);
                string slddrw = Path.Combine(Path.GetDirectoryName(path) ?? "", nombreGuardado + ".SLDDRW");
                bool   existe = File.Exists(slddrw);
                string plantilla = ResolveTemplateLabelForModel(path);

                var row = new ComponentRow
                {
                    NombreArchivo = nomArchivo,
                    Config        = cfg,
                    NumPieza      = numBase,
                    Descripcion   = desc,
                    Formato       = plantilla,
                    ExistePlano   = existe,
                    NombreGuardado= nombreGuardado,
                    Ruta          = path
                };
                _components.Add(row);

                // Unlike part mode, assembly rows start unchecked, and
                // ApplySavedComponentSelections may then restore earlier choices.
                int idx = _dgvComponents.Rows.Add(new object[]
                {
                    false,               // Todos desmarcados por defecto
                    row.NombreArchivo,
                    row.Config,
                    row.NumPieza,
                    row.Descripcion,
                    row.Formato,
                    existe ? "SI" : "NO",
                    row.NombreGuardado,
                    row.Ruta
                });

                _dgvComponents.Rows[idx].Cells["existe"].Style.ForeColor = existe
                    ? ClrAmber : ClrGreen;
            }

            ApplySavedComponentSelections(defaultCheckedForPart: false);
            UpdateCompLabel();
        }

        // ------------------------------------------------------------
        //  NOMBRE POR PROPIEDAD
        // ------------------------------------------------------------
        private string ResolveNombreGuardado(string nomDoc, string config, string numPieza)
        {
            // Examples for file "Base", configuration "Long" and part number "B-01": the document
            // radio gives "Base", the configuration radio gives "Long", and otherwise "B-01". An
            // empty configuration or part number falls back to "Base". If no radio is checked, the
            // part number rule applies.
            if (_rbNomDoc    != null && _rbNomDoc.Checked)    return nomDoc;
            if (_rbNomConfig != null && _rbNomConfig.Checked) return string.IsNullOrWhiteSpace(config) ? nomDoc : config;
            return string.IsNullOrWhiteSpace(numPieza) ? nomDoc : numPieza;
        }

        private void UpdateCompLabel()
        {
        }

        private void BtnCompSinPlano_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in _dgvComponents.Rows)
            {
                // This overwrites every row's check: rows without a drawing ("NO", or an empty
                // cell) are checked and rows that have one are unchecked, so manual choices are
                // lost.
                string existe = row.Cells["existe"].Value?.ToString() ?? "NO";
                row.Cells["chk"].Value = (existe == "NO");
            }
        }

        private void BtnAnnotationOptions_Click(object sender, EventArgs e)
        {
            // The popup is created on first use, and its checkboxes are refreshed from the _anno
            // fields each time before it opens.
            EnsureAnnotationPopup();
            if (_annotationDropDown == null || _btnAnnotationOptions == null) return;

            SyncAnnotationPopupState();
            // The popup opens at the button's left edge, 2 pixels below its bottom, in screen
            // coordinates.
            Point sc = _btnAnnotationOptions.PointToScreen(new Point(0, _btnAnnotationOptions.Height + 2));
            _annotationDropDown.Show(sc);
        }
    }
}
