/*
 * Lists the sheet-metal parts of the active SolidWorks document in a dialog and exports the flat
 * pattern of each checked part to a DXF or DWG file. On construction, assembly components are
 * gathered by walking the visual tree, then the feature list, then GetComponents, to count how
 * many times each .sldprt path occurs. Each part is then opened hidden and read-only to read its
 * material, thickness and whether it has real bends, and that data is stored in a ChapaExportItem
 * on the grid row's Tag. The export loop reads those Tags, builds a file name, settles name
 * collisions by policy, switches the part to its flat state, calls ExportToDWG2, then restores and
 * closes the part. Everything runs on the UI thread: Application.DoEvents lets progress repaints
 * and Cancel clicks through, and _isExporting and _cancelRequested are shared between the loop,
 * FormClosing and the retrying opener. Output folder, several options and the overwrite choice are
 * read from and written back to AlredexSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public class FormExportarChapaDXF : Form
    {
        /// <summary>
        /// Set only in the constructor, either to the passed instance or to the running SolidWorks
        /// instance; it may stay null, and then CargarPiezasChapa returns at once and the grid
        /// stays empty.
        /// </summary>
        private readonly SldWorks swApp;
        private DataGridView dgvPiezas;
        private TextBox txtRuta;
        private Button btnExplorar;
        private Panel panelSelec;
        private Button btnSeleccionarTodas;
        private Button btnSeleccionarPlegadas;
        private Button btnDesmarcarTodas;
        private Button btnIniciar;
        private Button btnCancelar;
        private FolderBrowserDialog folderBrowserDialog1;
        /// <summary>
        /// Normally shows the count of checked rows, but FormClosing replaces its text with a
        /// cancel notice while a batch is running.
        /// </summary>
        internal Label lblSeleccionadas;
        internal Panel panelProgreso;
        /// <summary>
        /// Read by the panelProgreso Paint handler to draw the bar and the "current / total" text;
        /// the export loop increments it once per finished row, so 3 of 8 rows draws as 37%.
        /// </summary>
        internal int _progresoActual = 0;
        internal int _progresoTotal = 0;
        /// <summary>
        /// Volatile because it is written by FormClosing and polled by the export loop and by
        /// OpenPartWithRetries between attempts; it is reset at the start of each batch and
        /// afterwards picks the summary text and whether the form closes.
        /// </summary>
        private volatile bool _cancelRequested = false;
        /// <summary>
        /// Blocks a second BtnIniciar_Click that DoEvents could deliver mid-batch, and makes
        /// FormClosing turn a close request into a cancel request.
        /// </summary>
        private bool _isExporting = false;
        private System.ComponentModel.IContainer components = null;

        private GroupBox grpOpciones;
        private CheckBox chkGeometria;
        private CheckBox chkLineasPliegue;
        private CheckBox chkCroquis;
        private CheckBox chkAristasOcultas;
        private CheckBox chkEnvolvente;
        private CheckBox chkHerramConformar;
        private CheckBox chkOpBiblioteca;
        private CheckBox chkCrearLog;
        private CheckBox chkReemplazarSiExiste;
        private GroupBox grpFileFormat;
        /// <summary>
        /// The checked one picks both the output extension and the DXF or DWG subfolder that
        /// AplicarRutaDestinoPorFormato appends.
        /// </summary>
        internal RadioButton B_DXF;
        internal RadioButton B_DWG;
        private GroupBox grpNombreArchivo;
        /// <summary>
        /// When checked, the output name also carries material, thickness in mm and quantity;
        /// otherwise it is just the part name plus extension.
        /// </summary>
        internal RadioButton R_guardado_exportacion_num_pieza_mat;
        internal RadioButton R_guardado_exportacion;

        /// <summary>
        /// These row colors are written onto each row by ApplyRowVisualState, so they take
        /// precedence over the grid's own alternating-row style set in InitializeComponent.
        /// </summary>
        private static readonly Color GridTextColor = Color.FromArgb(228, 230, 244);
        private static readonly Color GridSelectionBackColor = Color.FromArgb(38, 42, 68);
        private static readonly Color GridRowEvenColor = Color.FromArgb(22, 24, 38);
        private static readonly Color GridRowOddColor = Color.FromArgb(26, 28, 44);
        /// <summary>
        /// Marks the name cell of rows detected as bent; it matches the accent given to the "Solo
        /// Plegadas" button in the layout.
        /// </summary>
        private static readonly Color PlegadaAccentColor = Color.FromArgb(122, 162, 247);

        public FormExportarChapaDXF(SldWorks app)
        {
            // InitializeComponent runs first because every later step reads or wires controls it
            // creates.
            InitializeComponent();
            AlredexFormTheme.TryApplyWindowIcon(this);
            swApp = app;

            // With no instance passed in, the running SolidWorks is taken from the running-object
            // table; if none is registered, the exception is swallowed and swApp stays null.
            if (swApp == null)
            {
                try
                {
                    swApp = (SldWorks)Marshal.GetActiveObject("SldWorks.Application");
                }
                catch
                {
                }
            }

            // The grid is filled before AplicarRutaDestinoPorFormato runs, because the default
            // output folder is derived from the parent folders of the listed parts.
            CargarPiezasChapa();

            panelSelec.Resize += PanelSelec_Resize;
            // Called once by hand so the three selection buttons are centred at the initial panel
            // width, before any Resize has occurred.
            PanelSelec_Resize(null, EventArgs.Empty);
            try
            {
                // Committing the dirty checkbox cell at once makes CellValueChanged fire on the
                // click itself, so the selection counter updates without the cell having to lose
                // focus.
                dgvPiezas.CellValueChanged += DgvPiezas_CellValueChanged;
                dgvPiezas.CurrentCellDirtyStateChanged += DgvPiezas_CurrentCellDirtyStateChanged;
            }
            catch
            {
            }
            // CheckedChanged and Click both route to the folder logic; Click also covers a click
            // on the button that is already checked, which raises no CheckedChanged.
            B_DXF.CheckedChanged += FormatoSalida_CheckedChanged;
            B_DWG.CheckedChanged += FormatoSalida_CheckedChanged;
            B_DXF.Click += FormatoSalida_Click;
            B_DWG.Click += FormatoSalida_Click;
            Shown += FormExportarChapaDXF_Shown;
            // Sets the path to the derived base folder plus "DXF" or "DWG";
            // LoadPersistedExportOptions below then replaces it when a last folder was saved.
            AplicarRutaDestinoPorFormato();
            UpdateLabelSeleccionadas();

            // The checkbox starts checked only when the stored policy is Overwrite; if reading
            // settings throws, it keeps its designer state, unchecked.
            try { chkReemplazarSiExiste.Checked = AlredexSettings.Current.ExportTool.ExistingFilePolicy == (int)ExistingFilePolicy.Overwrite; } catch { }
            // Overwrites the designer defaults (Geometría and Crear .log checked) with the saved
            // folder and four saved checkbox states.
            LoadPersistedExportOptions();
            // Only the log checkbox saves on every change; the other options are saved when the
            // form closes outside a batch and after each batch.
            chkCrearLog.CheckedChanged += (s, e) => SavePersistedExportOptions();
            FormClosing += FormExportarChapaDXF_FormClosing;
        }

        /// <summary>
        /// Passing null makes the constructor look up the running SolidWorks instance itself.
        /// </summary>
        public FormExportarChapaDXF() : this(null) { }

        /// <summary>
        /// Centres the three selection buttons in a row with 8 px gaps: three 156 px buttons take
        /// 3*156 + 2*8 = 484 px, so in a 700 px wide panel the margin is (700 - 484) / 2 = 108 and
        /// the buttons land at x = 108, 272 and 436. The margin never drops below 8 px, so on a
        /// narrow panel the row runs past the right edge instead of starting off the left edge.
        /// </summary>
        private void PanelSelec_Resize(object sender, EventArgs e)
        {
            Button[] botones =
            {
                btnSeleccionarTodas, btnSeleccionarPlegadas, btnDesmarcarTodas
            };
            const int gap = 8;
            int totalWidth = 0;
            foreach (Button b in botones) totalWidth += b.Width;
            totalWidth += gap * (botones.Length - 1);
            int marginX = Math.Max(8, (panelSelec.ClientSize.Width - totalWidth) / 2);
            int xPos = marginX;
            foreach (Button b in botones)
            {
                b.Location = new Point(xPos, 2);
                xPos += b.Width + gap;
            }
        }

        /// <summary>
        /// Outside a batch, the options are saved and the close proceeds. During a batch, the close
        /// is refused and turned into a cancel request that the loop checks before its next row;
        /// since btnCancelar's Click calls Close(), this is also how the Cancel button stops a
        /// batch. Disabling the button keeps a second request from arriving, and the batch's
        /// finally block enables it again.
        /// </summary>
        private void FormExportarChapaDXF_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_isExporting)
            {
                SavePersistedExportOptions();
                return;
            }

            _cancelRequested = true;
            e.Cancel = true;
            try
            {
                if (btnCancelar != null)
                {
                    btnCancelar.Enabled = false;
                    btnCancelar.Text = "Cancelando...";
                }
                if (lblSeleccionadas != null) lblSeleccionadas.Text = "Cancelando exportación...";
            }
            catch
            {
            }
        }

        // ── Carga de piezas ───────────────────────────────────────────────────

        private void CargarPiezasChapa()
        {
            // Fills the grid in two passes: first it collects part paths into rutas (path to
            // number of instances) and ordenRutas (first-seen order), then it opens each path to
            // keep sheet-metal parts only. Without a SolidWorks instance nothing, not even the old
            // rows, is cleared; without an active document the grid is left empty.
            if (swApp == null) return;

            dgvPiezas.Rows.Clear();

            ModelDoc2 activeDoc = swApp.ActiveDoc as ModelDoc2;
            if (activeDoc == null) return;
            // Path and title of the user's active document are captured so the inspection pass can
            // tell that document apart from the parts it opens itself and leave it open.
            string activeDocPathInicial = SafeGetModelPath(activeDoc);
            string activeDocTitleInicial = SafeGetModelTitle(activeDoc);

            // Case-insensitive keys make the same file reached with different casing count as one
            // path.
            Dictionary<string, int> rutas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> ordenRutas = new List<string>();

            if (activeDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc asm = (AssemblyDoc)activeDoc;
                // One set of seen instance keys is shared by all three collection strategies, so
                // an instance is counted once however it is reached.
                var instanciasVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The visual tree is tried first; the feature walk and then GetComponents run only
                // when the previous strategy reported no component found.
                bool procesadoArbol = RecolectarRutasDesdeArbolVisual(activeDoc, rutas, ordenRutas, instanciasVistas);
                bool procesado = procesadoArbol;

                if (!procesado)
                {
                    procesado = RecolectarRutasDesdeFeatureManager(activeDoc, rutas, ordenRutas, instanciasVistas);
                }

                if (!procesado)
                {
                    // GetComponents(false) asks for components at every level while
                    // ProcesarComponente also recurses into children, so instanciasVistas is what
                    // keeps a keyed instance from being counted twice.
                    object[] components = asm.GetComponents(false) as object[];
                    if (components != null)
                    {
                        foreach (object o in components)
                        {
                            IComponent2 comp = o as IComponent2;
                            if (comp != null)
                                ProcesarComponente(comp, rutas, ordenRutas, instanciasVistas);
                        }
                    }
                }
            }
            else if (activeDoc.GetType() == (int)swDocumentTypes_e.swDocPART)
            {
                // For a part document, its own path is registered once, so its quantity is 1.
                string path = activeDoc.GetPathName();
                RegistrarRutaPieza(path, rutas, ordenRutas);
            }

            for (int i = 0; i < ordenRutas.Count; i++)
            {
                string rutaPieza = ordenRutas[i];
                if (!rutas.TryGetValue(rutaPieza, out int cant))
                    continue;

                int docErr = 0;
                int docWarn = 0;
                // Opened hidden and read-only, since this pass only reads data; a part that still
                // fails to open after the retries is left out of the list without a message.
                ModelDoc2 md = OpenPartWithRetries(rutaPieza, readOnly: true, hideWindow: true, out docErr, out docWarn);
                if (md == null)
                {
                    continue;
                }

                // Parts are recognised by the first feature whose type name is "SheetMetal"; parts
                // without one are closed and skipped.
                Feature f = md.FirstFeature() as Feature;
                SheetMetalFeatureData sm = null;
                bool isSheet = false;

                while (f != null)
                {
                    if (f.GetTypeName2().Equals("SheetMetal", StringComparison.OrdinalIgnoreCase))
                    {
                        sm = f.GetDefinition() as SheetMetalFeatureData;
                        isSheet = true;
                        break;
                    }
                    f = f.GetNextFeature() as Feature;
                }

                if (!isSheet || sm == null)
                {
                    try
                    {
                        // The part is closed only when it is not the document that was active when
                        // the dialog opened; if the comparison itself throws, the close is
                        // attempted anyway.
                        if (ShouldCloseTemporaryModel(md, activeDocPathInicial, activeDocTitleInicial))
                            swApp.CloseDoc(md.GetTitle());
                    }
                    catch
                    {
                        try { swApp.CloseDoc(md.GetTitle()); } catch { }
                    }
                    continue;
                }

                // "SinMaterial" stays when the part has no material name or the call fails; the
                // configuration returned through the out argument is not used.
                string mat = "SinMaterial";
                try
                {
                    PartDoc pdoc = (PartDoc)md;
                    string dbName = pdoc.GetMaterialPropertyName2("", out string config);
                    if (!string.IsNullOrWhiteSpace(dbName))
                    {
                        mat = dbName.Trim();
                    }
                }
                catch { }

                // Thickness comes in metres and is shown in mm with at most three decimals and an
                // invariant '.' separator, so 0.0015 gives "1.5", 0.002 gives "2" and 0.00123456
                // gives "1.235", regardless of the Windows locale.
                double thk = sm.Thickness;
                string spMm = (thk * 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // Bend detection needs the model's bodies, so it runs while the part is still
                // open, before the close below.
                bool chapaPlegadaReal = DetectarChapaPlegadaReal(md);

                try
                {
                    if (ShouldCloseTemporaryModel(md, activeDocPathInicial, activeDocTitleInicial))
                        swApp.CloseDoc(md.GetTitle());
                }
                catch
                {
                    try { swApp.CloseDoc(md.GetTitle()); } catch { }
                }

                // Stored on the row's Tag: the export reads path, material, thickness and quantity
                // from here, while the base of the file name comes from the Nombre cell.
                var exportInfo = new ChapaExportItem
                {
                    Path = rutaPieza,
                    Material = mat,
                    EspesorMm = spMm,
                    Cantidad = cant,
                    EsPlegada = chapaPlegadaReal
                };

                // Values follow the column order built in InitializeComponent (check, name,
                // material, thickness, quantity), and every new row starts checked.
                int gridRow = dgvPiezas.Rows.Add(
                    true,
                    Path.GetFileNameWithoutExtension(rutaPieza),
                    mat,
                    spMm,
                    cant
                );
                DataGridViewRow newRow = dgvPiezas.Rows[gridRow];
                newRow.Tag = exportInfo;
                // Styling runs after the row is added because the alternating color depends on the
                // row's final Index.
                ApplyRowVisualState(newRow, exportInfo);
            }

            UpdateLabelSeleccionadas();
        }

        // ── Métodos auxiliares de recolección ─────────────────────────────────

        private void RegistrarRutaPieza(string path, Dictionary<string, int> rutas, List<string> ordenRutas)
        {
            // Only paths ending in .sldprt are counted, so assemblies and components without a
            // path are skipped. A part placed three times ends with count 3 and a single entry in
            // ordenRutas at its first position.
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase))
                return;

            if (rutas.TryGetValue(path, out int current))
            {
                rutas[path] = current + 1;
            }
            else
            {
                rutas[path] = 1;
                ordenRutas.Add(path);
            }
        }

        /// <summary>
        /// Even indexes get GridRowEvenColor and odd ones GridRowOddColor; the name cell of a bent
        /// part gets the accent color, also while selected, plus a tooltip, and the tooltip is
        /// cleared for flat parts.
        /// </summary>
        private void ApplyRowVisualState(DataGridViewRow row, ChapaExportItem info)
        {
            if (row == null) return;
            bool alternate = (row.Index % 2) != 0;
            Color backColor = alternate ? GridRowOddColor : GridRowEvenColor;
            Color selectionBack = GridSelectionBackColor;

            row.DefaultCellStyle.BackColor = backColor;
            row.DefaultCellStyle.ForeColor = GridTextColor;
            row.DefaultCellStyle.SelectionBackColor = selectionBack;
            row.DefaultCellStyle.SelectionForeColor = GridTextColor;

            if (row.Cells.Count > 1)
            {
                DataGridViewCell cellNombre = row.Cells[1];
                cellNombre.Style.ForeColor = info != null && info.EsPlegada ? PlegadaAccentColor : GridTextColor;
                cellNombre.Style.SelectionForeColor = cellNombre.Style.ForeColor;
            }

            if (info == null) return;

            if (info.EsPlegada)
                row.Cells[1].ToolTipText = "Pieza detectada como chapa plegada.";
            else
                row.Cells[1].ToolTipText = string.Empty;
        }

        /// <summary>
        /// Turns a null path or a COM exception into an empty string so callers can compare without
        /// guarding.
        /// </summary>
        private static string SafeGetModelPath(ModelDoc2 model)
        {
            if (model == null) return string.Empty;
            try { return model.GetPathName() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string SafeGetModelTitle(ModelDoc2 model)
        {
            if (model == null) return string.Empty;
            try { return model.GetTitle() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Says whether a model opened by this form should be closed, that is, whether it differs
        /// from the document active at the start. Paths are compared when both are known; otherwise
        /// titles are compared. If the user had part A active and the list pass opens A, the paths
        /// match and A stays open; an unsaved document without a path falls back to its title.
        /// </summary>
        private static bool ShouldCloseTemporaryModel(ModelDoc2 model, string activeDocPathInicial, string activeDocTitleInicial)
        {
            if (model == null) return false;

            string modelPath = SafeGetModelPath(model);
            if (!string.IsNullOrWhiteSpace(modelPath) && !string.IsNullOrWhiteSpace(activeDocPathInicial))
                return !string.Equals(modelPath, activeDocPathInicial, StringComparison.OrdinalIgnoreCase);

            string title = SafeGetModelTitle(model);
            return !string.Equals(title, activeDocTitleInicial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a key that identifies one component instance: the select-by-ID string first,
        /// Name2 next, otherwise empty. Callers treat an empty key as "never seen", so such
        /// instances are processed every time they are reached.
        /// </summary>
        private static string GenerarClaveInstancia(IComponent2 comp)
        {
            if (comp == null) return string.Empty;

            try
            {
                string selectById = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(selectById)) return selectById;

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
        /// The bottom FeatureManager pane is asked for its root item first and the top pane second.
        /// The result is true only when the walk added at least one new non-root component key,
        /// which is what lets CargarPiezasChapa fall back to the next strategy.
        /// </summary>
        private bool RecolectarRutasDesdeArbolVisual(ModelDoc2 doc, Dictionary<string, int> rutas, List<string> ordenRutas, HashSet<string> instanciasVistas)
        {
            ITreeControlItem root = null;
            try
            {
                IFeatureManager fm = doc.FeatureManager;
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

            if (root == null)
                return false;

            bool encontroComponentes = false;
            RecorrerNodosArbolComponentes(root, 0, rutas, ordenRutas, instanciasVistas, ref encontroComponentes);
            return encontroComponentes;
        }

        /// <summary>
        /// Walks siblings with GetFirstChild and GetNext. Component nodes are registered unless
        /// suppressed and then descended into with depth + 1. Non-component nodes are entered only
        /// at the first level, and only when ShouldTraverseRootNode allows it; depth stays 0 for
        /// them, so nested helper folders at the top are searched too. An exception from GetNext
        /// ends that sibling level.
        /// </summary>
        private void RecorrerNodosArbolComponentes(ITreeControlItem parent, int depth, Dictionary<string, int> rutas, List<string> ordenRutas, HashSet<string> instanciasVistas, ref bool encontroComponentes)
        {
            ITreeControlItem child = null;
            try { child = parent.GetFirstChild(); }
            catch { child = null; }

            while (child != null)
            {
                bool isComponentNode = false;
                IComponent2 comp = null;

                try
                {
                    isComponentNode = child.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Component;
                }
                catch
                {
                }

                if (isComponentNode)
                {
                    try { comp = child.Object as IComponent2; }
                    catch { comp = null; }

                    if (comp != null && !comp.IsRoot())
                    {
                        string key = GenerarClaveInstancia(comp);
                        // A repeated non-empty key skips the node and its whole subtree; a
                        // suppressed component still marks the walk as successful and still has
                        // its children visited.
                        if (string.IsNullOrWhiteSpace(key) || instanciasVistas.Add(key))
                        {
                            if (!EstaSuprimida(comp))
                            {
                                string path = comp.GetPathName();
                                RegistrarRutaPieza(path, rutas, ordenRutas);
                            }

                            encontroComponentes = true;
                            // Baja a sub-ensamblajes para no perder hijos.
                            RecorrerNodosArbolComponentes(child, depth + 1, rutas, ordenRutas, instanciasVistas, ref encontroComponentes);
                        }
                    }
                }
                else if (depth == 0 && ShouldTraverseRootNode(child))
                {
                    // En algunas versiones el árbol anida componentes dentro de nodos auxiliares en el primer nivel (ej. "Mates").
                    RecorrerNodosArbolComponentes(child, depth, rutas, ordenRutas, instanciasVistas, ref encontroComponentes);
                }

                try { child = child.GetNext(); }
                catch { break; }
            }
        }

        /// <summary>
        /// Decides whether a non-component top-level node may hide components. Text is trimmed,
        /// lower-cased and matched by substring, so "Mates" becomes "mates" and is skipped, while a
        /// folder named "Tornillería" is entered; blank or unreadable text is entered. Accented and
        /// plain Spanish spellings are both listed because the match does no accent folding.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string text = "";
            try { text = (node.Text ?? "").Trim().ToLowerInvariant(); }
            catch { text = ""; }

            if (string.IsNullOrWhiteSpace(text)) return true;

            // Excluir nodos administrativos del FeatureManager para evitar recorrer falsos componentes.
            string[] excluded = new[]
            {
                "relaciones de posicion", "relaciones de posición", "mates",
                "historial", "history",
                "sensores", "sensors",
                "anotaciones", "annotations",
                "origen", "origin",
                "ecuaciones", "equations",
                "estado de visualizacion", "estado de visualización", "display state",
                "luces", "lights",
                "camaras", "cámaras", "cameras"
            };

            foreach (string token in excluded)
            {
                if (text.Contains(token)) return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the top-level feature list and treats a feature whose specific feature is a
        /// non-root IComponent2 as a component, passing it to ProcesarComponente for recursion. An
        /// exception on one feature skips it, and an exception while stepping ends the walk.
        /// </summary>
        private bool RecolectarRutasDesdeFeatureManager(ModelDoc2 doc, Dictionary<string, int> rutas, List<string> ordenRutas, HashSet<string> instanciasVistas)
        {
            bool encontrado = false;
            try
            {
                IFeature feat = doc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    try
                    {
                        IComponent2 comp = feat.GetSpecificFeature2() as IComponent2;
                        if (comp != null && !comp.IsRoot())
                        {
                            ProcesarComponente(comp, rutas, ordenRutas, instanciasVistas);
                            encontrado = true;
                        }
                    }
                    catch
                    {
                    }

                    try { feat = feat.GetNextFeature() as IFeature; }
                    catch { break; }
                }
            }
            catch
            {
            }

            return encontrado;
        }

        /// <summary>
        /// Recursive collector used by the feature walk and the GetComponents fallback. An instance
        /// whose non-empty key was already seen is skipped together with its children; a suppressed
        /// component adds no path of its own, but its children are still visited.
        /// </summary>
        private void ProcesarComponente(IComponent2 comp, Dictionary<string, int> rutas, List<string> ordenRutas, HashSet<string> instanciasVistas)
        {
            if (comp == null) return;
            string key = GenerarClaveInstancia(comp);
            if (!string.IsNullOrWhiteSpace(key) && !instanciasVistas.Add(key))
                return;

            if (!EstaSuprimida(comp))
            {
                string path = comp.GetPathName();
                RegistrarRutaPieza(path, rutas, ordenRutas);
            }

            object[] children = comp.GetChildren() as object[];
            if (children == null) return;

            foreach (object childObj in children)
            {
                IComponent2 child = childObj as IComponent2;
                if (child != null)
                    ProcesarComponente(child, rutas, ordenRutas, instanciasVistas);
            }
        }

        /// <summary>
        /// Only the fully suppressed state counts as suppressed, so other suppression states still
        /// contribute their paths; if the state cannot be read, the component is treated as
        /// present.
        /// </summary>
        private static bool EstaSuprimida(IComponent2 comp)
        {
            if (comp == null) return false;

            try
            {
                int state = comp.GetSuppression();
                return state == (int)swComponentSuppressionState_e.swComponentSuppressed;
            }
            catch
            {
                return false;
            }
        }

        // ── Selección ─────────────────────────────────────────────────────────

        private void BtnSeleccionarTodas_Click(object sender, EventArgs e)
        {
            // Writing the cell values raises CellValueChanged for each row; the explicit call
            // afterwards updates the counter once more at the end.
            foreach (DataGridViewRow r in dgvPiezas.Rows)
                r.Cells[0].Value = true;
            UpdateLabelSeleccionadas();
        }

        private void BtnSeleccionarPlegadas_Click(object sender, EventArgs e)
        {
            // Every row is cleared first so that exactly the rows flagged EsPlegada end up
            // checked. The fold-lines option is turned on as well, and that state is saved with
            // the other options later. A message appears when no bent part was found.
            foreach (DataGridViewRow r in dgvPiezas.Rows)
                r.Cells[0].Value = false;

            chkLineasPliegue.Checked = true;
            int marcadas = 0;

            foreach (DataGridViewRow row in dgvPiezas.Rows)
            {
                ChapaExportItem info = row.Tag as ChapaExportItem;
                if (info != null && info.EsPlegada)
                {
                    row.Cells[0].Value = true;
                    marcadas++;
                }
            }

            UpdateLabelSeleccionadas();

            if (marcadas == 0)
            {
                MessageBox.Show(
                    "No se detectaron piezas plegadas en la lista actual.",
                    "Solo plegadas",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private void BtnDesmarcarTodas_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow r in dgvPiezas.Rows)
                r.Cells[0].Value = false;
            UpdateLabelSeleccionadas();
        }

        // ── Exportar ──────────────────────────────────────────────────────────

        private void BtnIniciar_Click(object sender, EventArgs e)
        {
            // The _isExporting guard matters because DoEvents inside the loop can deliver another
            // click on this button.
            if (_isExporting) return;
            if (!ValidateOutputFolder(txtRuta.Text, out string validationError))
            {
                MessageBox.Show(validationError ?? "Selecciona una carpeta de destino válida.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var errores = new List<string>();
            var logLines = new List<string>();
            int exportCount = 0;
            int omitidos = 0;
            // The start time appears in the log header, in the log file name and in the duration
            // line written at the end.
            DateTime inicioLote = DateTime.Now;
            // The document active at the start is kept to decide which opened parts to close and
            // to rebuild it once the batch ends.
            ModelDoc2 activeDocInicial = swApp?.ActiveDoc as ModelDoc2;
            // Policy and unlock flag are read once, so changing the checkbox during a batch does
            // not affect that batch.
            ExistingFilePolicy politicaArchivos = ObtenerPoliticaArchivos();
            bool tryUnlockReadOnly = ObtenerTryUnlockReadOnly();

            // Checked rows are captured up front, which fixes the batch size shown by the progress
            // bar; unchecking rows mid-batch changes nothing.
            List<DataGridViewRow> filasSeleccionadas = new List<DataGridViewRow>();
            foreach (DataGridViewRow fila in dgvPiezas.Rows)
            {
                if (fila.Cells[0].Value is bool b && b)
                    filasSeleccionadas.Add(fila);
            }

            if (filasSeleccionadas.Count == 0)
            {
                MessageBox.Show("No hay piezas seleccionadas.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _progresoTotal = filasSeleccionadas.Count;
            _progresoActual = 0;
            _cancelRequested = false;
            _isExporting = true;
            panelProgreso.Visible = true;
            panelProgreso.Invalidate();
            btnIniciar.Enabled = false;
            btnCancelar.Enabled = true;
            btnCancelar.Text = "Cancelar lote";
            // Lets the progress panel appear and the button states repaint before the first,
            // possibly slow, part open.
            Application.DoEvents();

            logLines.Add("AlredexTools - Exportar Chapa DXF/DWG");
            logLines.Add($"Inicio: {inicioLote:yyyy-MM-dd HH:mm:ss}");
            logLines.Add($"Destino: {txtRuta.Text}");
            logLines.Add($"Formato: {(B_DXF.Checked ? "DXF" : "DWG")}");
            logLines.Add($"Política existentes: {politicaArchivos}");
            logLines.Add(new string('-', 72));

            try
            {
                // CommandInProgress is set for the whole batch and cleared in the outer finally,
                // even when the loop throws.
                try { swApp.CommandInProgress = true; } catch { }

            foreach (DataGridViewRow fila in filasSeleccionadas)
            {
                // Cancellation is checked only between rows; a part that is already being exported
                // finishes first.
                if (_cancelRequested)
                {
                    logLines.Add("Cancelación solicitada por usuario. Se detiene el lote.");
                    break;
                }

                ChapaExportItem filaInfo = fila.Tag as ChapaExportItem;

                if (filaInfo == null)
                {
                    errores.Add("Fila sin datos de exportación válidos.");
                    logLines.Add("ERROR | Fila sin datos de exportación válidos.");
                    _progresoActual++;
                    panelProgreso.Invalidate();
                    Application.DoEvents();
                    continue;
                }

                string path = filaInfo.Path;
                string material = filaInfo.Material;
                string espesor = filaInfo.EspesorMm;
                int cantidad = filaInfo.Cantidad;
                string nombre = fila.Cells[1].Value as string;

                // A part file that no longer exists on disk is recorded as an error and counted as
                // done so the progress bar still advances.
                if (!File.Exists(path))
                {
                    errores.Add($"No encontrado: {path}");
                    logLines.Add($"ERROR | No encontrado | {path}");
                    _progresoActual++;
                    panelProgreso.Invalidate();
                    Application.DoEvents();
                    continue;
                }

                string Ext = B_DXF.Checked ? ".dxf" : ".dwg";
                // With the detailed option, name "Soporte", material "AISI 304", thickness "1.5"
                // and quantity 4 give "Soporte - AISI 304 - 1.5 mm - 4 qty.dxf"; characters not
                // allowed in file names are replaced afterwards.
                string baseNameRaw = R_guardado_exportacion_num_pieza_mat.Checked
                    ? $"{nombre} - {material} - {espesor} mm - {cantidad} qty{Ext}"
                    : nombre + Ext;
                string sanitizedBase = SanitizeFileName(baseNameRaw);
                // Under AutoRename, the returned path can differ from the sanitized name, so the
                // log and messages below use resolvedPath.
                string resolvedPath = ResolveOutputPath(txtRuta.Text, sanitizedBase, politicaArchivos, tryUnlockReadOnly, out bool skipByPolicy);

                if (skipByPolicy)
                {
                    omitidos++;
                    logLines.Add($"OMITIDO | Existe archivo destino | {resolvedPath}");
                    _progresoActual++;
                    panelProgreso.Invalidate();
                    Application.DoEvents();
                    continue;
                }

                int err = 0;
                int warn = 0;
                // Opened writable because preparing the flat state switches configuration or
                // suppression and rebuilds the model.
                ModelDoc2 md = OpenPartWithRetries(path, readOnly: false, hideWindow: true, out err, out warn);
                if (md == null)
                {
                    errores.Add($"Error abriendo {nombre} (err={err})");
                    logLines.Add($"ERROR | OpenDoc6 | {nombre} | err={err}");
                    _progresoActual++;
                    panelProgreso.Invalidate();
                    Application.DoEvents();
                    continue;
                }

                FlatExportState flatState = null;
                // Captured before any change so the close in the finally block uses the title the
                // document was opened with.
                string tempDocTitle = md.GetTitle();

                try
                {
                    try
                    {
                        int activationErr = 0;
                        // An activation failure is ignored and the export goes ahead.
                        swApp.ActivateDoc3(tempDocTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activationErr);
                    }
                    catch
                    {
                        // Seguimos de todas formas: algunos entornos responden mejor sin activación explícita.
                    }

                    // The continue still runs the finally below, so the part is restored and
                    // closed before the next row.
                    if (!PrepareModelForFlatExport(md, out flatState))
                    {
                        errores.Add($"{nombre}: No se encontró operación de Chapa Desplegada (FlatPattern).");
                        logLines.Add($"ERROR | Preparación FlatPattern | {nombre}");
                        continue;
                    }

                    PartDoc part = (PartDoc)md;
                    int viewOrientation = 1;
                    // Each checked option ORs its own bit into the mask, so Geometría plus Líneas
                    // de pliegue gives 1 | 4 = 5; with nothing checked, the mask falls back to 1.
                    int opcionesDxf = 0;
                    if (chkGeometria.Checked) opcionesDxf |= 1;
                    if (chkAristasOcultas.Checked) opcionesDxf |= 2;
                    if (chkLineasPliegue.Checked) opcionesDxf |= 4;
                    if (chkCroquis.Checked) opcionesDxf |= 8;
                    if (chkOpBiblioteca.Checked) opcionesDxf |= 32;
                    if (chkHerramConformar.Checked) opcionesDxf |= 64;
                    if (chkEnvolvente.Checked) opcionesDxf |= 2048;

                    // Por defecto: solo geometría.
                    if (opcionesDxf == 0)
                        opcionesDxf = 1;

                    // resolvedPath carries the .dxf or .dwg extension picked above, and the part's
                    // own path is passed as the source; a false return is logged as an export
                    // error.
                    bool exportOk = part.ExportToDWG2(resolvedPath, path, viewOrientation, true, null, false, false, opcionesDxf, null);

                    if (!exportOk)
                    {
                        errores.Add($"Error exportando {Path.GetFileName(resolvedPath)}");
                        logLines.Add($"ERROR | ExportToDWG2 | {Path.GetFileName(resolvedPath)}");
                    }
                    else
                    {
                        exportCount++;
                        logLines.Add($"OK | {Path.GetFileName(resolvedPath)}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception is reported to telemetry and recorded against this part only;
                    // the batch carries on with the next row.
                    PluginTelemetry.ReportException(ex, "ExportarChapas", "BtnIniciar_Click");
                    errores.Add($"{nombre}: {ex.Message}");
                    logLines.Add($"ERROR | Excepción | {nombre} | {ex.Message}");
                }
                finally
                {
                    // Restauramos la operación activa para no corromper otros trabajos.
                    RestoreModelAfterFlatExport(md, flatState);
                    // The temporary document is closed by the title taken before export, so the
                    // close does not depend on the model still answering GetTitle. As in the listing
                    // pass, the part that was active at the start is the user's and stays open.
                    try { if (ShouldCloseTemporaryModel(md, SafeGetModelPath(activeDocInicial), SafeGetModelTitle(activeDocInicial))) swApp.CloseDoc(tempDocTitle); } catch { }
                }

                // Progress is advanced and painted after each row that reaches the end of the loop
                // body.
                _progresoActual++;
                panelProgreso.Invalidate();
                Application.DoEvents();
            }
            }
            finally
            {
                // Runs even if the loop throws: it clears CommandInProgress, rebuilds the document
                // that was active at the start and returns the buttons and progress panel to their
                // idle state.
                try { swApp.CommandInProgress = false; } catch { }
                TryRebuildDocumentAfterExport(activeDocInicial);
                _isExporting = false;
                panelProgreso.Visible = false;
                btnIniciar.Enabled = true;
                btnCancelar.Enabled = true;
                btnCancelar.Text = "Cancelar";
            }

            // The log is written to the output folder only when requested; an empty path, when
            // unchecked or when writing fails, keeps the summary from mentioning a log.
            string logPath = chkCrearLog.Checked
                ? GuardarLogExportacion(txtRuta.Text, logLines, inicioLote, exportCount, omitidos, errores.Count)
                : string.Empty;

            try { SavePersistedExportOptions(); } catch { }

            // A cancelled run reports completed, skipped and failed counts; a finished run reports
            // exported and skipped counts, and errors are appended in both cases, one per line.
            string resumen = _cancelRequested
                ? $"Exportación cancelada.\nCompletadas: {exportCount}\nOmitidas: {omitidos}\nErrores: {errores.Count}"
                : $"Se exportaron {exportCount} chapas.\nOmitidas por política: {omitidos}";
            if (errores.Count > 0)
            {
                resumen += "\n\nErrores:\n" + string.Join("\n", errores);
            }
            if (!string.IsNullOrEmpty(logPath))
            {
                resumen += "\n\nLog: " + logPath;
            }
            MessageBox.Show(resumen, _cancelRequested ? "Exportación cancelada" : "Exportación Finalizada",
                MessageBoxButtons.OK, (_cancelRequested || errores.Count > 0) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // The dialog closes by itself only after an uncancelled batch, so after a cancel the
            // list stays open for another attempt.
            if (!_cancelRequested)
                Close();
        }

        /// <summary>
        /// A checked "Reemplazar si existe" means Overwrite. Otherwise a stored Skip is kept, and
        /// every other stored value, Overwrite included, becomes AutoRename, as does a settings
        /// read failure.
        /// </summary>
        private ExistingFilePolicy ObtenerPoliticaArchivos()
        {
            if (chkReemplazarSiExiste != null && chkReemplazarSiExiste.Checked)
                return ExistingFilePolicy.Overwrite;

            try
            {
                int p = AlredexSettings.Current.ExportTool.ExistingFilePolicy;
                if (p == (int)ExistingFilePolicy.Skip) return ExistingFilePolicy.Skip;
                return ExistingFilePolicy.AutoRename;
            }
            catch
            {
                return ExistingFilePolicy.AutoRename;
            }
        }

        private bool ObtenerTryUnlockReadOnly()
        {
            try { return AlredexSettings.Current.ExportTool.TryUnlockReadOnly; }
            catch { return false; }
        }

        /// <summary>
        /// Creates the folder if needed, then writes and deletes a uniquely named probe file, so
        /// real write permission is tested rather than just existence; any failure returns the
        /// exception message.
        /// </summary>
        private bool ValidateOutputFolder(string folderPath, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                error = "Selecciona una carpeta de destino válida.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(folderPath);
                string probe = Path.Combine(folderPath, $".yibtools_write_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probe, "ok", Encoding.UTF8);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "ExportarChapas", "ValidateOutputFolder");
                error = "No se puede escribir en la carpeta de destino:\r\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Invalid file-name characters become '_', and surrounding spaces and trailing dots are
        /// removed, so "Pieza: A/B.dxf" becomes "Pieza_ A_B.dxf". A name that is empty before or
        /// after cleaning becomes "SinNombre.dxf".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "SinNombre.dxf";

            string cleaned = fileName;
            foreach (char c in Path.GetInvalidFileNameChars())
                cleaned = cleaned.Replace(c, '_');

            cleaned = cleaned.Trim().TrimEnd('.');
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "SinNombre.dxf";

            return cleaned;
        }

        /// <summary>
        /// A free path is returned as is. When the file exists, Skip returns that path with
        /// skipByPolicy set, Overwrite returns it after an optional read-only unlock, and
        /// AutoRename counts up from 2: with "P.dxf" and "P (2).dxf" present, the result is "P
        /// (3).dxf".
        /// </summary>
        private string ResolveOutputPath(string outputFolder, string fileName, ExistingFilePolicy policy, bool tryUnlockReadOnly, out bool skipByPolicy)
        {
            skipByPolicy = false;
            string targetPath = Path.Combine(outputFolder, fileName);
            if (!File.Exists(targetPath))
                return targetPath;

            if (policy == ExistingFilePolicy.Skip)
            {
                skipByPolicy = true;
                return targetPath;
            }

            if (policy == ExistingFilePolicy.Overwrite)
            {
                if (tryUnlockReadOnly)
                    TryUnlockReadOnlyFile(targetPath);
                return targetPath;
            }

            string dirName = Path.GetDirectoryName(targetPath);
            string baseName = Path.GetFileNameWithoutExtension(targetPath);
            string ext = Path.GetExtension(targetPath);
            int counter = 2;
            string candidate;
            do
            {
                candidate = Path.Combine(dirName, $"{baseName} ({counter}){ext}");
                counter++;
            } while (File.Exists(candidate));

            return candidate;
        }

        /// <summary>
        /// Clears only the ReadOnly attribute and keeps the others; failures are ignored and then
        /// surface as an export error on that path.
        /// </summary>
        private void TryUnlockReadOnlyFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
                var attrs = File.GetAttributes(filePath);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(filePath, attrs & ~FileAttributes.ReadOnly);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes up to three attempts 140 ms apart, always silent and read-only on request. Part
        /// windows are hidden only while OpenDoc6 runs and are shown again in the finally block,
        /// even when it throws; such an exception is not caught here and reaches the caller. err
        /// and warn hold the codes of the last attempt, and a cancel request stops the retries
        /// early.
        /// </summary>
        private ModelDoc2 OpenPartWithRetries(string path, bool readOnly, bool hideWindow, out int err, out int warn)
        {
            err = 0;
            warn = 0;
            int options = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
            if (readOnly) options |= (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;

            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                int localErr = 0;
                int localWarn = 0;
                ModelDoc2 md = null;

                try
                {
                    if (hideWindow)
                        swApp.DocumentVisible(false, (int)swDocumentTypes_e.swDocPART);
                    md = swApp.OpenDoc6(path, (int)swDocumentTypes_e.swDocPART, options, "", ref localErr, ref localWarn) as ModelDoc2;
                }
                finally
                {
                    // Recuperamos la visibilidad pase lo que pase en la apertura.
                    if (hideWindow)
                    {
                        try { swApp.DocumentVisible(true, (int)swDocumentTypes_e.swDocPART); }
                        catch { }
                    }
                }

                if (md != null)
                {
                    err = localErr;
                    warn = localWarn;
                    return md;
                }

                err = localErr;
                warn = localWarn;
                if (_cancelRequested)
                    break;
                System.Threading.Thread.Sleep(140);
            }

            return null;
        }

        /// <summary>
        /// Puts the part into a flat state in one of two ways. If a configuration name looks like a
        /// flat one, it is shown, unless it is already active. Otherwise the first FlatPattern
        /// feature is selected and unsuppressed in the current configuration. Each change is
        /// recorded in the returned state so RestoreModelAfterFlatExport can undo exactly that; on
        /// an exception, the partial changes are undone at once and false is returned.
        /// </summary>
        private bool PrepareModelForFlatExport(ModelDoc2 model, out FlatExportState state)
        {
            state = null;
            if (model == null)
                return false;

            var localState = new FlatExportState
            {
                OriginalConfigName = ObtenerNombreConfiguracionActiva(model)
            };

            try
            {
                string flatConfigName = BuscarConfiguracionDesplegada(model);
                if (!string.IsNullOrWhiteSpace(flatConfigName) &&
                    !string.Equals(flatConfigName, localState.OriginalConfigName, StringComparison.OrdinalIgnoreCase))
                {
                    model.ShowConfiguration2(flatConfigName);
                    localState.RestoreOriginalConfig = true;
                }

                if (string.IsNullOrWhiteSpace(flatConfigName))
                {
                    // En algunos entornos no existe configuración específica: forzamos FlatPattern activo en la config actual.
                    localState.FlatPatternFeature = BuscarFlatPatternFeature(model);
                    if (localState.FlatPatternFeature == null)
                        return false;

                    localState.FlatPatternFeature.Select2(false, 0);
                    model.EditUnsuppress2();
                    localState.SuppressFlatPatternAfter = true;
                }

                model.EditRebuild3();
                state = localState;
                return true;
            }
            catch
            {
                RestoreModelAfterFlatExport(model, localState);
                return false;
            }
        }

        /// <summary>
        /// Undoes only what the state says was changed: the FlatPattern feature is suppressed
        /// again, then the original configuration is shown, and the model is rebuilt. Each step has
        /// its own try, so one failure does not skip the others; a null state does nothing.
        /// </summary>
        private void RestoreModelAfterFlatExport(ModelDoc2 model, FlatExportState state)
        {
            if (model == null || state == null)
                return;

            if (state.SuppressFlatPatternAfter && state.FlatPatternFeature != null)
            {
                // Suppression is applied to the configuration that was unsuppressed only.
                try { state.FlatPatternFeature.SetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null); }
                catch { }
            }

            if (state.RestoreOriginalConfig && !string.IsNullOrWhiteSpace(state.OriginalConfigName))
            {
                try { model.ShowConfiguration2(state.OriginalConfigName); }
                catch { }
            }

            try { model.EditRebuild3(); }
            catch { }
        }

        /// <summary>
        /// A document whose saved file no longer exists on disk is skipped; one without a path,
        /// such as an unsaved document, is still rebuilt.
        /// </summary>
        private void TryRebuildDocumentAfterExport(ModelDoc2 document)
        {
            if (document == null) return;

            // Evitamos tocar documentos temporales cerrados/no válidos.
            try
            {
                string path = SafeGetModelPath(document);
                if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path))
                    return;
            }
            catch
            {
            }

            try { document.EditRebuild3(); }
            catch { }
        }

        private static string ObtenerNombreConfiguracionActiva(ModelDoc2 model)
        {
            try
            {
                // Any null along the chain, or an exception, yields an empty name, and then no
                // configuration is restored later.
                return model?.ConfigurationManager?.ActiveConfiguration?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first configuration, in the model's own order, whose upper-cased name
        /// contains "FLAT" or "DESPLEGADO", with its original casing; a name like "Desplegado" or
        /// "Default-FLAT" matches, and no match gives an empty string.
        /// </summary>
        private static string BuscarConfiguracionDesplegada(ModelDoc2 model)
        {
            try
            {
                object[] configNames = model?.GetConfigurationNames() as object[];
                if (configNames == null) return string.Empty;

                foreach (object cfgObj in configNames)
                {
                    string cfgName = cfgObj?.ToString();
                    if (string.IsNullOrWhiteSpace(cfgName))
                        continue;

                    string candidate = cfgName.ToUpperInvariant();

                    if (candidate.Contains("FLAT") || candidate.Contains("DESPLEGADO"))
                        return cfgName;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first feature whose type name is "FlatPattern"; an exception while walking
        /// returns null, which makes PrepareModelForFlatExport report failure.
        /// </summary>
        private static Feature BuscarFlatPatternFeature(ModelDoc2 model)
        {
            Feature curFeat = model?.FirstFeature() as Feature;
            while (curFeat != null)
            {
                try
                {
                    if (curFeat.GetTypeName2().Equals("FlatPattern", StringComparison.OrdinalIgnoreCase))
                        return curFeat;

                    curFeat = curFeat.GetNextFeature() as Feature;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a footer with end time, duration in seconds to one decimal (12.34 s prints as
        /// 12.3), and the three counts; the file name carries the batch start time. A write failure
        /// returns an empty string instead of throwing.
        /// </summary>
        private string GuardarLogExportacion(string outputFolder, List<string> logLines, DateTime inicio, int exportCount, int omitidos, int errores)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string line in logLines)
                    sb.AppendLine(line);
                sb.AppendLine(new string('-', 72));
                sb.AppendLine($"Fin: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Duración: {(DateTime.Now - inicio).TotalSeconds:0.0} s");
                sb.AppendLine($"Exportados: {exportCount}");
                sb.AppendLine($"Omitidos: {omitidos}");
                sb.AppendLine($"Errores: {errores}");

                string logPath = Path.Combine(outputFolder, $"AlredexTools_ChapaDXF_Log_{inicio:yyyyMMdd_HHmmss}.txt");
                File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8);
                return logPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Detecta plegados reales en SolidWorks analizando operaciones y geometría.
        private bool DetectarChapaPlegadaReal(ModelDoc2 model)
        {
            // Three gates must pass: a SheetMetal feature exists, the model has bodies with faces,
            // and there is a largest planar face. Then the first cylindrical face whose axis is
            // nearly perpendicular to that face's normal counts as a bend; any exception means not
            // bent.
            try
            {
                IPartDoc part = model as IPartDoc;
                if (part == null)
                    return false;

                bool hayPlegados = false;
                IFeature feat = model.FirstFeature() as IFeature;
                while (feat != null)
                {
                    try
                    {
                        if (feat.GetTypeName2().Equals("SheetMetal", StringComparison.OrdinalIgnoreCase))
                        {
                            hayPlegados = true;
                            break;
                        }

                        feat = feat.GetNextFeature() as IFeature;
                    }
                    catch
                    {
                        break;
                    }
                }

                if (!hayPlegados)
                    return false;

                var caras = new List<Face2>();
                object[] bodies = part.GetBodies2((int)swBodyType_e.swAllBodies, true) as object[];
                if (bodies == null || bodies.Length == 0)
                    return false;

                foreach (object bodyObj in bodies)
                {
                    Body2 body = bodyObj as Body2;
                    if (body == null)
                        continue;

                    object[] faces = body.GetFaces() as object[];
                    if (faces == null)
                        continue;

                    foreach (object faceObj in faces)
                    {
                        Face2 face = faceObj as Face2;
                        if (face != null)
                            caras.Add(face);
                    }
                }

                if (caras.Count == 0)
                    return false;

                double[] normalPlanaPrincipal = null;
                double mayorArea = 0.0;
                foreach (Face2 face in caras)
                {
                    Surface surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsPlane())
                        continue;

                    // The strict greater-than keeps the first face among equal largest areas as
                    // the reference.
                    double area = face.GetArea();
                    if (area <= mayorArea)
                        continue;

                    mayorArea = area;
                    normalPlanaPrincipal = face.Normal as double[];
                }

                if (normalPlanaPrincipal == null || normalPlanaPrincipal.Length < 3)
                    return false;

                foreach (Face2 face in caras)
                {
                    Surface surf = face.GetSurface() as Surface;
                    if (surf == null || !surf.IsCylinder())
                        continue;

                    // CylinderParams holds the origin in entries 0 to 2, the axis direction in 3
                    // to 5 and the radius in 6; faces with a radius under 0.000001 m are ignored.
                    double[] cylinderParams = surf.CylinderParams as double[];
                    if (cylinderParams == null || cylinderParams.Length < 7)
                        continue;

                    double radius = cylinderParams[6];
                    if (radius < 0.000001)
                        continue;

                    double normalX = cylinderParams[3];
                    double normalY = cylinderParams[4];
                    double normalZ = cylinderParams[5];
                    // For unit vectors, the absolute dot product is the absolute cosine of the
                    // angle between axis and normal, and below 0.2 means an angle above about
                    // 78.5°. With the main face normal (0,0,1), a bend whose axis is (1,0,0) gives
                    // 0 and counts, while a round hole through the sheet with axis (0,0,1) gives 1
                    // and is ignored.
                    double dot = Math.Abs((normalX * normalPlanaPrincipal[0]) +
                                          (normalY * normalPlanaPrincipal[1]) +
                                          (normalZ * normalPlanaPrincipal[2]));

                    // Si el eje del cilindro es perpendicular a la normal de la cara plana dominante, probablemente es un doblez.
                    if (dot < 0.2)
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ── Carpeta base ──────────────────────────────────────────────────────

        private void FormExportarChapaDXF_Shown(object sender, EventArgs e)
        {
            // Intento adicional por si la carpeta origen aparece después del primer repintado.
            AplicarRutaDestinoPorFormato();
        }

        private void FormatoSalida_Click(object sender, EventArgs e)
        {
            // Forzamos la ruta para que reaccione también si el usuario selecciona el mismo formato
            // o si el CheckedChanged no llega a tiempo por el orden de eventos del diálogo.
            if (sender == B_DWG)
                AplicarRutaDestinoPorFormato(true);
            else if (sender == B_DXF)
                AplicarRutaDestinoPorFormato(false);
            else
                AplicarRutaDestinoPorFormato();
        }

        /// <summary>
        /// Fires for the button losing its check as well as the one gaining it; the losing event
        /// returns early, so the folder is set once per switch.
        /// </summary>
        private void FormatoSalida_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                RadioButton rb = sender as RadioButton;
                if (rb == null || !rb.Checked)
                    return;

                if (rb == B_DWG)
                    AplicarRutaDestinoPorFormato(true);
                else if (rb == B_DXF)
                    AplicarRutaDestinoPorFormato(false);
                else
                    AplicarRutaDestinoPorFormato();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces txtRuta with the derived base folder plus "DXF" or "DWG", so changing the
        /// format also replaces a folder picked with Examinar. An empty base, or any exception,
        /// leaves the text as it was.
        /// </summary>
        private void AplicarRutaDestinoPorFormato(bool? forzarDwg = null)
        {
            try
            {
                if (txtRuta == null) return;

                string carpetaBase = ObtenerCarpetaBaseOrigenParaExportacion();
                if (string.IsNullOrWhiteSpace(carpetaBase))
                    return;

                bool usarDwg = forzarDwg ?? (B_DWG != null && B_DWG.Checked);
                string subcarpeta = usarDwg ? "DWG" : "DXF";
                txtRuta.Text = Path.Combine(carpetaBase, subcarpeta);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the saved folder only when it is non-blank; the four checkbox states are applied
        /// as stored, and null settings change nothing.
        /// </summary>
        private void LoadPersistedExportOptions()
        {
            try
            {
                var s = AlredexSettings.Current.ChapaDxf;
                if (s == null) return;
                if (!string.IsNullOrWhiteSpace(s.LastOutputFolder)) txtRuta.Text = s.LastOutputFolder;
                chkLineasPliegue.Checked = s.IncluirLineasDoblez;
                chkGeometria.Checked = s.ExportFlatPattern;
                chkCroquis.Checked = s.IncluirAnotaciones;
                chkCrearLog.Checked = s.GenerateExportLog;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The policy is stored as Overwrite when the checkbox is checked and as AutoRename
        /// otherwise, so a previously stored Skip is replaced when the checkbox is unchecked; the
        /// settings are then saved.
        /// </summary>
        private void SavePersistedExportOptions()
        {
            try
            {
                AlredexSettings.Current.ChapaDxf.LastOutputFolder = txtRuta.Text;
                AlredexSettings.Current.ChapaDxf.IncluirLineasDoblez = chkLineasPliegue.Checked;
                AlredexSettings.Current.ChapaDxf.ExportFlatPattern = chkGeometria.Checked;
                AlredexSettings.Current.ChapaDxf.IncluirAnotaciones = chkCroquis.Checked;
                AlredexSettings.Current.ChapaDxf.GenerateExportLog = chkCrearLog.Checked;
                var ef = AlredexSettings.Current.ExportTool;
                ef.ExistingFilePolicy = chkReemplazarSiExiste != null && chkReemplazarSiExiste.Checked
                    ? (int)ExistingFilePolicy.Overwrite
                    : (int)ExistingFilePolicy.AutoRename;
                AlredexSettings.Save();
            }
            catch { }
        }

        /// <summary>
        /// Picks the parent folder shared by most of the considered parts, and on a tie the one
        /// seen first, since only a strictly higher count replaces the best. Checked rows in
        /// folders A, B, A give A with 2. With no usable row, it falls back to the active
        /// document's folder and then to the user's Documents folder.
        /// </summary>
        private string ObtenerCarpetaBaseOrigenParaExportacion()
        {
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();

            try
            {
                // Preferimos piezas seleccionadas; si no hay, usamos todas las filas.
                bool algunaSeleccionada = false;
                foreach (DataGridViewRow row in dgvPiezas.Rows)
                {
                    if (row.Cells.Count > 0 && row.Cells[0].Value is bool b && b)
                    {
                        algunaSeleccionada = true;
                        break;
                    }
                }

                foreach (DataGridViewRow row in dgvPiezas.Rows)
                {
                    if (algunaSeleccionada && !(row.Cells[0].Value is bool b && b))
                        continue;

                    AcumularCarpetaDesdeRow(row, counters, order);
                }

                // Reached when the checked rows produced no folder, so every row is counted
                // instead.
                if (counters.Count == 0)
                {
                    foreach (DataGridViewRow row in dgvPiezas.Rows)
                        AcumularCarpetaDesdeRow(row, counters, order);
                }
            }
            catch
            {
            }

            if (counters.Count > 0)
            {
                string best = null;
                int bestCount = -1;
                foreach (string folder in order)
                {
                    int cnt = counters[folder];
                    if (cnt > bestCount)
                    {
                        bestCount = cnt;
                        best = folder;
                    }
                }

                if (!string.IsNullOrWhiteSpace(best))
                    return best;
            }

            // Fallback final: carpeta del documento activo o MyDocuments.
            try
            {
                ModelDoc2 doc = swApp?.ActiveDoc as ModelDoc2;
                string p = doc?.GetPathName();
                string dir = string.IsNullOrWhiteSpace(p) ? null : Path.GetDirectoryName(p);
                if (!string.IsNullOrWhiteSpace(dir))
                    return dir;
            }
            catch
            {
            }

            try
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts the parent folder of the row's part path and records first-seen order for the
        /// tie-break; rows without a ChapaExportItem or without a usable path add nothing.
        /// </summary>
        private static void AcumularCarpetaDesdeRow(DataGridViewRow row, Dictionary<string, int> counters, List<string> order)
        {
            ChapaExportItem info = row?.Tag as ChapaExportItem;
            if (info == null) return;
            if (string.IsNullOrWhiteSpace(info.Path)) return;

            string folder;
            try { folder = Path.GetDirectoryName(info.Path); }
            catch { return; }

            if (string.IsNullOrWhiteSpace(folder)) return;

            if (!counters.ContainsKey(folder))
            {
                counters[folder] = 1;
                order.Add(folder);
            }
            else
            {
                counters[folder]++;
            }
        }

        private void DgvPiezas_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Permite que un click en checkbox se confirme al instante.
            try
            {
                // Committing here makes the checkbox value final at once, which raises
                // CellValueChanged below.
                if (dgvPiezas.IsCurrentCellDirty)
                    dgvPiezas.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
            catch
            {
            }
        }

        private void DgvPiezas_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // Only edits to the checkbox column change the count, so other columns are
                // ignored.
                if (e.ColumnIndex == 0)
                    UpdateLabelSeleccionadas();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts rows whose first cell holds a boxed true; null or other values count as
        /// unchecked.
        /// </summary>
        private void UpdateLabelSeleccionadas()
        {
            try
            {
                int seleccionadas = 0;
                foreach (DataGridViewRow r in dgvPiezas.Rows)
                {
                    if (r.Cells.Count > 0 && r.Cells[0].Value is bool b && b)
                        seleccionadas++;
                }

                if (lblSeleccionadas != null)
                    lblSeleccionadas.Text = $"Seleccionadas: {seleccionadas}";
            }
            catch
            {
            }
        }

        /// <summary>
        /// The components container is disposed only on an explicit Dispose, never on the finalizer
        /// path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        // ── Layout ───────────────────────────────────────────────────────────

        private void InitializeComponent()
        {
            var clrBg       = Color.FromArgb(14, 15, 23);
            var clrCard     = Color.FromArgb(22, 24, 38);
            var clrSurface  = Color.FromArgb(18, 20, 32);
            var clrCyan     = Color.FromArgb(0, 210, 215);
            var clrDanger   = Color.FromArgb(232, 78, 78);
            var clrTextPrim = Color.FromArgb(228, 230, 244);
            var clrTextSec  = Color.FromArgb(110, 115, 155);
            var clrDivider  = Color.FromArgb(30, 33, 52);
            var clrHeader   = Color.FromArgb(8, 9, 15);

            this.components = new System.ComponentModel.Container();
            this.dgvPiezas = new DataGridView();
            this.txtRuta = new TextBox();
            this.btnExplorar = new AlredexModernButton();
            this.panelSelec = new Panel();
            this.btnSeleccionarTodas = new AlredexModernButton();
            this.btnSeleccionarPlegadas = new AlredexModernButton();
            this.btnDesmarcarTodas = new AlredexModernButton();
            this.btnIniciar = new AlredexModernButton();
            this.btnCancelar = new AlredexModernButton();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.lblSeleccionadas = new Label();
            this.panelProgreso = new Panel();
            this.grpOpciones = new GroupBox();
            this.chkGeometria = new CheckBox();
            this.chkLineasPliegue = new CheckBox();
            this.chkCroquis = new CheckBox();
            this.chkAristasOcultas = new CheckBox();
            this.chkEnvolvente = new CheckBox();
            this.chkHerramConformar = new CheckBox();
            this.chkOpBiblioteca = new CheckBox();
            this.chkCrearLog = new CheckBox();
            this.chkReemplazarSiExiste = new CheckBox();
            this.grpFileFormat = new GroupBox();
            this.B_DXF = new RadioButton();
            this.B_DWG = new RadioButton();
            this.grpNombreArchivo = new GroupBox();
            this.R_guardado_exportacion_num_pieza_mat = new RadioButton();
            this.R_guardado_exportacion = new RadioButton();

            this.SuspendLayout();

            // ── Form ──────────────────────────────────────────────────────────
            this.Font = new Font("Segoe UI", 9f);
            this.BackColor = clrBg;
            this.ForeColor = clrTextPrim;
            this.Text = "Exportar chapas a DXF/DWG  ·  AlredexTools";
            this.ClientSize = new Size(700, 840);
            this.MinimumSize = new Size(700, 874);
            this.MaximumSize = new Size(700, 874);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // ── Header panel ──────────────────────────────────────────────────
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = clrHeader
            };
            headerPanel.Paint += (s, pe) =>
            {
                string t = "Exportar chapas a DXF / DWG";
                AlredexFormTheme.PaintHeader(pe.Graphics, ((Panel)s).ClientRectangle, t);
            };

            // ── Content start offset ──────────────────────────────────────────
            var headerSpacer = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = clrBg };

            // ── DataGridView ──────────────────────────────────────────────────
            var dgvHeaderStyle = new DataGridViewCellStyle
            {
                Alignment       = DataGridViewContentAlignment.MiddleLeft,
                BackColor       = Color.FromArgb(18, 20, 34),
                Font            = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor       = clrCyan,
                SelectionBackColor = clrCyan,
                SelectionForeColor = clrBg
            };
            var dgvCellStyle = new DataGridViewCellStyle
            {
                BackColor          = clrCard,
                ForeColor          = clrTextPrim,
                Font               = this.dgvPiezas.Font,
                SelectionBackColor = Color.FromArgb(38, 42, 68),
                SelectionForeColor = clrTextPrim
            };

            this.dgvPiezas.Dock = DockStyle.Top;
            this.dgvPiezas.Height = 270;
            this.dgvPiezas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvPiezas.BackgroundColor = clrCard;
            this.dgvPiezas.BorderStyle = BorderStyle.None;
            this.dgvPiezas.GridColor = clrDivider;
            this.dgvPiezas.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            this.dgvPiezas.ColumnHeadersDefaultCellStyle = dgvHeaderStyle;
            this.dgvPiezas.DefaultCellStyle = dgvCellStyle;
            this.dgvPiezas.RowsDefaultCellStyle.BackColor = clrCard;
            this.dgvPiezas.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(26, 28, 44);
            this.dgvPiezas.EnableHeadersVisualStyles = false;
            this.dgvPiezas.RowHeadersVisible = false;
            this.dgvPiezas.AllowUserToAddRows = false;
            this.dgvPiezas.AllowUserToDeleteRows = false;
            this.dgvPiezas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvPiezas.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✔", Width = 34, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            this.dgvPiezas.Columns.Add("Nombre",   "Nombre de pieza");
            this.dgvPiezas.Columns.Add("Material", "Material");
            this.dgvPiezas.Columns.Add("Espesor",  "Espesor (mm)");
            this.dgvPiezas.Columns.Add("Cantidad", "Cantidad");
            this.dgvPiezas.Columns["Nombre"].FillWeight   = 150F;
            this.dgvPiezas.Columns["Material"].FillWeight  = 95F;
            this.dgvPiezas.Columns["Espesor"].FillWeight   = 65F;
            this.dgvPiezas.Columns["Cantidad"].FillWeight  = 55F;
            this.dgvPiezas.Columns["Cantidad"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // ── Panel selección rápida ────────────────────────────────────────
            this.panelSelec.Dock = DockStyle.Top;
            this.panelSelec.Height = 46;
            this.panelSelec.BackColor = clrBg;

            CreaBotonSeleccion(btnSeleccionarTodas, "Todas", clrCyan);
            CreaBotonSeleccion(btnSeleccionarPlegadas, "Solo Plegadas", Color.FromArgb(122, 162, 247));
            CreaBotonSeleccion(btnDesmarcarTodas, "Ninguna", clrTextSec);
            btnSeleccionarTodas.Size = new Size(156, 30);
            btnSeleccionarPlegadas.Size = new Size(156, 30);
            btnDesmarcarTodas.Size = new Size(156, 30);

            this.btnSeleccionarTodas.Click += BtnSeleccionarTodas_Click;
            this.btnSeleccionarPlegadas.Click += BtnSeleccionarPlegadas_Click;
            this.btnDesmarcarTodas.Click += BtnDesmarcarTodas_Click;

            this.lblSeleccionadas.AutoSize = true;
            this.lblSeleccionadas.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            this.lblSeleccionadas.ForeColor = clrTextSec;
            this.lblSeleccionadas.BackColor = Color.Transparent;
            this.lblSeleccionadas.Text = "Seleccionadas: 0";

            this.panelSelec.Controls.Add(this.btnSeleccionarTodas);
            this.panelSelec.Controls.Add(this.btnSeleccionarPlegadas);
            this.panelSelec.Controls.Add(this.btnDesmarcarTodas);
            this.panelSelec.Controls.Add(this.lblSeleccionadas);

            var grpOpciones = this.grpOpciones;
            grpOpciones.Text = " Opciones de exportación";
            grpOpciones.Dock = DockStyle.Top;
            grpOpciones.Height = 95;
            grpOpciones.BackColor = clrCard;
            grpOpciones.ForeColor = clrCyan;
            grpOpciones.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);

            CreaCheckBoxOpcion(this.chkGeometria, "Geometría", 10, 24);
            this.chkGeometria.Checked = true;
            CreaCheckBoxOpcion(this.chkAristasOcultas, "Aristas ocultas", 245, 24);
            CreaCheckBoxOpcion(this.chkLineasPliegue, "Líneas de pliegue", 460, 24);
            CreaCheckBoxOpcion(this.chkCroquis, "Croquis", 10, 50);
            CreaCheckBoxOpcion(this.chkEnvolvente, "Envolvente", 245, 50);
            CreaCheckBoxOpcion(this.chkOpBiblioteca, "Op. de biblioteca", 460, 50);
            CreaCheckBoxOpcion(this.chkHerramConformar, "Herram. conformar chapa", 10, 74);
            CreaCheckBoxOpcion(this.chkReemplazarSiExiste, "Reemplazar si existe", 245, 74);
            CreaCheckBoxOpcion(this.chkCrearLog, "Crear .log", 460, 74);
            this.chkCrearLog.Checked = true;

            grpOpciones.Controls.Add(this.chkGeometria);
            grpOpciones.Controls.Add(this.chkAristasOcultas);
            grpOpciones.Controls.Add(this.chkLineasPliegue);
            grpOpciones.Controls.Add(this.chkCroquis);
            grpOpciones.Controls.Add(this.chkEnvolvente);
            grpOpciones.Controls.Add(this.chkOpBiblioteca);
            grpOpciones.Controls.Add(this.chkHerramConformar);
            grpOpciones.Controls.Add(this.chkReemplazarSiExiste);
            grpOpciones.Controls.Add(this.chkCrearLog);

            var grpFormatoPanel = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = clrBg };

            CreaGroupBox(grpFileFormat, " Formato", new Size(175, 82), new Point(16, 4));
            CreaRadioBotonGrupo(this.B_DXF, "Export to DXF", 12, 24, true);
            CreaRadioBotonGrupo(this.B_DWG, "Export to DWG", 12, 48, false);
            grpFileFormat.Controls.Add(this.B_DXF);
            grpFileFormat.Controls.Add(this.B_DWG);

            CreaGroupBox(grpNombreArchivo, " Nombre de archivo", new Size(485, 82), new Point(199, 4));
            CreaRadioBotonGrupo(this.R_guardado_exportacion_num_pieza_mat, "Número de pieza  –  material  –  espesor  –  cantidad", 12, 24, true);
            CreaRadioBotonGrupo(this.R_guardado_exportacion, "Solo número de pieza", 12, 48, false);
            grpNombreArchivo.Controls.Add(this.R_guardado_exportacion_num_pieza_mat);
            grpNombreArchivo.Controls.Add(this.R_guardado_exportacion);

            grpFormatoPanel.Controls.Add(grpFileFormat);
            grpFormatoPanel.Controls.Add(grpNombreArchivo);

            // ── Panel ruta destino ────────────────────────────────────────────
            var panelRuta = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = clrBg
            };

            var lbl3 = new Label
            {
                Text = "Carpeta de destino",
                AutoSize = true,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = clrTextSec,
                BackColor = Color.Transparent,
                Location = new Point(16, 6)
            };
            this.txtRuta.ReadOnly = true;
            this.txtRuta.BackColor = clrSurface;
            this.txtRuta.ForeColor = clrTextPrim;
            this.txtRuta.BorderStyle = BorderStyle.FixedSingle;
            this.txtRuta.Font = new Font("Segoe UI", 9f);
            this.txtRuta.Size = new Size(548, 22);
            this.txtRuta.Location = new Point(16, 28);

            this.btnExplorar.Text = "Examinar…";
            this.btnExplorar.Size = new Size(112, 24);
            this.btnExplorar.Location = new Point(572, 27);
            this.btnExplorar.BackColor = clrCard;
            this.btnExplorar.ForeColor = clrCyan;
            this.btnExplorar.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            this.btnExplorar.Cursor = Cursors.Hand;
            if (this.btnExplorar is AlredexModernButton _bExp) _bExp.AccentColor = clrCyan;
            this.btnExplorar.Click += (s, e) =>
            {
                if (!string.IsNullOrEmpty(txtRuta.Text))
                {
                    try
                    {
                        string path = System.IO.Directory.Exists(txtRuta.Text) ? txtRuta.Text : Path.GetDirectoryName(this.txtRuta.Text);
                        if (System.IO.Directory.Exists(path)) folderBrowserDialog1.SelectedPath = path;
                    }
                    catch { }
                }
                if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                    txtRuta.Text = folderBrowserDialog1.SelectedPath;
            };

            panelRuta.Controls.Add(lbl3);
            panelRuta.Controls.Add(this.txtRuta);
            panelRuta.Controls.Add(this.btnExplorar);

            // ── Panel acciones (bottom) ───────────────────────────────────────
            var panelAcciones = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                BackColor = clrHeader,
                Size = new Size(700, 62)
            };
            panelAcciones.Paint += (s, pe) =>
            {
                using (var pen = new Pen(clrDivider))
                    pe.Graphics.DrawLine(pen, 0, 0, ((Panel)s).Width, 0);
            };

            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.Size = new Size(110, 36);
            this.btnCancelar.Location = new Point(20, 13);
            this.btnCancelar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancelar.BackColor = Color.FromArgb(50, 18, 18);
            this.btnCancelar.ForeColor = clrDanger;
            this.btnCancelar.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            this.btnCancelar.Cursor = Cursors.Hand;
            if (this.btnCancelar is AlredexModernButton _bCancel) _bCancel.AccentColor = clrDanger;
            this.btnCancelar.Click += (s, e) => Close();

            this.btnIniciar.Text = "▶  Exportar";
            this.btnIniciar.Size = new Size(160, 36);
            this.btnIniciar.Location = new Point(520, 13);
            this.btnIniciar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnIniciar.BackColor = Color.FromArgb(12, 48, 48);
            this.btnIniciar.ForeColor = clrCyan;
            this.btnIniciar.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            this.btnIniciar.Cursor = Cursors.Hand;
            if (this.btnIniciar is AlredexModernButton _bIniciar) _bIniciar.AccentColor = clrCyan;
            this.btnIniciar.Click += this.BtnIniciar_Click;

            this.lblSeleccionadas.AutoSize = true;
            this.lblSeleccionadas.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            this.lblSeleccionadas.ForeColor = clrTextSec;
            this.lblSeleccionadas.BackColor = Color.Transparent;
            this.lblSeleccionadas.Text = "Seleccionadas: 0";
            this.lblSeleccionadas.Location = new Point(160, 22);

            panelAcciones.Controls.Add(this.btnCancelar);
            panelAcciones.Controls.Add(this.lblSeleccionadas);
            panelAcciones.Controls.Add(this.btnIniciar);

            // ── Secciones separadas visualmente ───────────────────────────────
            var seccionPiezas = MakeSectionPanel("PIEZAS CHAPA", clrCyan, clrTextSec, clrDivider);
            var seccionOpciones = MakeSectionPanel("OPCIONES DE EXPORTACIÓN", clrCyan, clrTextSec, clrDivider);
            var seccionDestino = MakeSectionPanel("DESTINO", clrCyan, clrTextSec, clrDivider);

            // ── Panel progreso ────────────────────────────────────────────────
            this.panelProgreso.Dock = DockStyle.Bottom;
            this.panelProgreso.Height = 42;
            this.panelProgreso.BackColor = Color.FromArgb(10, 11, 18);
            this.panelProgreso.Visible = false;
            this.panelProgreso.Paint += (s, pe) =>
            {
                var g = pe.Graphics;
                var r = ((Panel)s).ClientRectangle;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Background
                using (var bgBrush = new SolidBrush(Color.FromArgb(10, 11, 18)))
                    g.FillRectangle(bgBrush, r);

                // Thin top border
                using (var borderPen = new Pen(clrDivider))
                    g.DrawLine(borderPen, 0, 0, r.Width, 0);

                // Progress calculation
                int total = _progresoTotal > 0 ? _progresoTotal : 1;
                int current = _progresoActual < 0 ? 0 : _progresoActual;
                float progress = (float)current / total;

                const int barMargin = 20;
                const int barH = 10;
                int barY = (r.Height - barH) / 2 + 4;
                int barW = r.Width - 160; // leave room for % text

                var barBounds = new Rectangle(barMargin, barY, barW, barH);

                // Track (empty bar)
                using (var trackBrush = new SolidBrush(Color.FromArgb(30, 33, 52)))
                {
                    using (var trackPath = new GraphicsPath())
                    {
                        int radius = barH;
                        trackPath.AddArc(barBounds.X, barBounds.Y, radius, radius, 180, 90);
                        trackPath.AddArc(barBounds.Right - radius, barBounds.Y, radius, radius, 270, 90);
                        trackPath.AddArc(barBounds.Right - radius, barBounds.Bottom - radius, radius, radius, 0, 90);
                        trackPath.AddArc(barBounds.X, barBounds.Bottom - radius, radius, radius, 90, 90);
                        trackPath.CloseFigure();
                        g.FillPath(trackBrush, trackPath);
                    }
                }

                // Fill (progress bar)
                int fillW = (int)(barW * progress);
                if (fillW > 4)
                {
                    var fillBounds = new Rectangle(barMargin, barY, fillW, barH);
                    using (var fillGrad = new LinearGradientBrush(fillBounds,
                        Color.FromArgb(0, 180, 160), clrCyan, 0f))
                    {
                        using (var fillPath = new GraphicsPath())
                        {
                            int radius = barH;
                            fillPath.AddArc(fillBounds.X, fillBounds.Y, radius, radius, 180, 90);
                            fillPath.AddArc(fillBounds.Right - radius, fillBounds.Y, radius, radius, 270, 90);
                            fillPath.AddArc(fillBounds.Right - radius, fillBounds.Bottom - radius, radius, radius, 0, 90);
                            fillPath.AddArc(fillBounds.X, fillBounds.Bottom - radius, radius, radius, 90, 90);
                            fillPath.CloseFigure();
                            g.FillPath(fillGrad, fillPath);
                        }

                        // Subtle shine on fill
                        using (var shine = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                        {
                            int shineH = barH / 2;
                            g.FillRectangle(shine, barMargin + barH / 2, barY, fillW - barH, shineH);
                        }
                    }
                }

                // Percentage text
                int pct = (int)(progress * 100);
                string pctStr = $"{pct}%";
                string label = current >= total ? "✔  Exportación completada" : $"Exportando  {current} / {total}";

                // "X / Y" counter above bar
                using (var counterFont = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                using (var counterBrush = new SolidBrush(current >= total ? clrCyan : clrTextSec))
                {
                    g.DrawString(label, counterFont, counterBrush, barMargin, barY - 16);
                }

                // Percentage at right
                using (var pctFont = new Font("Segoe UI", 9f, FontStyle.Bold))
                using (var pctBrush = new LinearGradientBrush(new Rectangle(barMargin + barW + 8, barY - 6, 60, 18),
                    Color.FromArgb(0, 180, 160), clrCyan, 0f))
                {
                    var fmt = new StringFormat { LineAlignment = StringAlignment.Center };
                    g.DrawString(pctStr, pctFont, pctBrush, new RectangleF(barMargin + barW + 8, barY - 2, 60, 14), fmt);
                }
            };

            // ── Agregar controles al Form ─────────────────────────────────────
            this.Controls.Add(panelAcciones);
            this.Controls.Add(this.panelProgreso);
            this.Controls.Add(panelRuta);
            this.Controls.Add(seccionDestino);
            this.Controls.Add(grpFormatoPanel);
            this.Controls.Add(seccionOpciones);
            this.Controls.Add(grpOpciones);
            this.Controls.Add(panelSelec);
            this.Controls.Add(this.dgvPiezas);
            this.Controls.Add(seccionPiezas);
            this.Controls.Add(headerSpacer);
            this.Controls.Add(headerPanel);

            this.ResumeLayout(false);
            this.PerformLayout();

            void CreaBotonSeleccion(Button b, string text, Color accent)
            {
                b.Text = text;
                b.Size = new Size(148, 30);
                b.BackColor = clrCard;
                b.ForeColor = accent;
                b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                b.Cursor = Cursors.Hand;
                if (b is AlredexModernButton mb) mb.AccentColor = accent;
            }

            void CreaCheckBoxOpcion(CheckBox c, string text, int x, int y)
            {
                c.Text = text;
                c.AutoSize = true;
                c.Location = new Point(x, y);
                c.ForeColor = clrTextPrim;
                c.BackColor = Color.Transparent;
                c.Font = new Font("Segoe UI", 8.75f);
            }

            void CreaGroupBox(GroupBox gb, string title, Size sz, Point loc)
            {
                gb.Text = title;
                gb.BackColor = clrCard;
                gb.ForeColor = clrCyan;
                gb.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                gb.Size = sz;
                gb.Location = loc;
            }

            void CreaRadioBotonGrupo(RadioButton rb, string text, int x, int y, bool chk = false)
            {
                rb.Text = text;
                rb.AutoSize = true;
                rb.Location = new Point(x, y);
                rb.ForeColor = clrTextPrim;
                rb.BackColor = Color.Transparent;
                rb.Font = new Font("Segoe UI", 8.75f);
                rb.Checked = chk;
            }
        }

        /// <summary>
        /// Builds a 22 px section header strip docked at the top that is drawn on each repaint: an
        /// accent dot, the bold label at x = 18, and a divider line from just after the label to 8
        /// px before the right edge. The start comes from the measured label width, so a label 90
        /// px wide starts the line at 90 + 18 + 4 = 112; the line fades from a partly transparent
        /// divider color to fully transparent.
        /// </summary>
        private Panel MakeSectionPanel(string text, Color accentColor, Color textColor, Color divColor)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 22,
                BackColor = Color.Transparent
            };
            panel.Paint += (s, pe) =>
            {
                var g = pe.Graphics;
                var r = ((Panel)s).ClientRectangle;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Dot + label
                const int x = 18;
                using (var dotBrush = new SolidBrush(accentColor))
                    g.FillEllipse(dotBrush, 8, r.Height / 2 - 3, 5, 5);

                using (var font = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (var lblBrush = new SolidBrush(textColor))
                    g.DrawString(text, font, lblBrush, x, 4);

                // Divider line to the right of the label
                using (var font = new Font("Segoe UI", 8f, FontStyle.Bold))
                {
                    float lblEnd = g.MeasureString(text, font).Width + x + 4;
                    var lineStart = new PointF(lblEnd, r.Height / 2f);
                    var lineEnd   = new PointF(r.Width - 8, r.Height / 2f);
                    using (var lineBrush = new LinearGradientBrush(lineStart, lineEnd,
                        Color.FromArgb(55, divColor), Color.Transparent))
                    using (var pen = new Pen(lineBrush, 1f))
                        g.DrawLine(pen, lineStart.X, lineStart.Y, lineEnd.X, lineEnd.Y);
                }
            };
            return panel;
        }

        /// <summary>
        /// Per-row export data kept on DataGridViewRow.Tag; EspesorMm is the formatted text, so the
        /// grid and the file name show the same thickness, and Cantidad is the instance count from
        /// collection.
        /// </summary>
        private sealed class ChapaExportItem
        {
            public string Path { get; set; }
            public string Material { get; set; }
            public string EspesorMm { get; set; }
            public int Cantidad { get; set; }
            public string ConfigName { get; set; }
            public bool EsPlegada { get; set; }
        }

        private sealed class RutaRecolectada
        {
            public string Path { get; set; }
            public string ConfigName { get; set; }
            public int Cantidad { get; set; }
        }

        /// <summary>
        /// Records what PrepareModelForFlatExport changed on one part, so
        /// RestoreModelAfterFlatExport reverts exactly those changes and nothing more.
        /// </summary>
        private sealed class FlatExportState
        {
            public string OriginalConfigName { get; set; }
            public bool RestoreOriginalConfig { get; set; }
            public Feature FlatPatternFeature { get; set; }
            public bool SuppressFlatPatternAfter { get; set; }
        }

        /// <summary>
        /// The numeric values are stored as ints in the settings (ExportTool.ExistingFilePolicy),
        /// so renumbering them would change the meaning of values already saved.
        /// </summary>
        private enum ExistingFilePolicy
        {
            AutoRename = 0,
            Overwrite = 1,
            Skip = 2
        }
    }
}
