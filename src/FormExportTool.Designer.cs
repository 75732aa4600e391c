using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Dim variants are darker than the normal row colors, for rows shown as inactive.
        /// </summary>
        private static readonly Color RowColorNormal = Color.FromArgb(18, 20, 30);
        private static readonly Color RowColorDim = Color.FromArgb(14, 16, 24);
        private static readonly Color RowTextNormal = Color.FromArgb(210, 214, 232);
        private static readonly Color RowTextDim = Color.FromArgb(94, 100, 136);

        /// <summary>
        /// One row of the export list; Formats holds the format tokens chosen for this item.
        /// </summary>
        private sealed class ExportWorkItem
        {
            public string FileName;
            public string ConfigName;
            public string PartNumber;
            public string Description;
            public string SaveName;
            public string SourcePath;
            public string OutputDir;
            public List<string> Formats;
        }

        private sealed class ExportRunRequest
        {
            public List<string> Formats;
            public List<ExportWorkItem> Items;
        }

        private sealed class SheetMetalDxfDwgOptions
        {
            public bool UseFlatPattern;
            public bool IncludeBendLines;
            public bool IncludeSketches;
            public bool IncludeHiddenEdges;
            public bool IncludeBoundingBox;
            public bool IncludeLibraryFeatures;
            public bool IncludeFormingTools;

            /// <summary>
            /// Defaults export the flat pattern with bend lines only; BuildMask on these defaults
            /// returns 1|4 = 5.
            /// </summary>
            public static SheetMetalDxfDwgOptions CreateDefault()
            {
                return new SheetMetalDxfDwgOptions
                {
                    UseFlatPattern = true,
                    IncludeBendLines = true,
                    IncludeSketches = false,
                    IncludeHiddenEdges = false,
                    IncludeBoundingBox = false,
                    IncludeLibraryFeatures = false,
                    IncludeFormingTools = false
                };
            }

            public int BuildMask()
            {
                // Bit flags are OR-ed, so each option is independent; bit 1 is always set, so the
                // smallest result is 1 and all options on gives 1|2|4|8|32|64|2048 = 2159.
                var mask = 1;                              // geometría
                if (IncludeHiddenEdges) mask |= 2;         // aristas ocultas
                if (IncludeBendLines) mask |= 4;           // líneas de plegado
                if (IncludeSketches) mask |= 8;            // croquis
                if (IncludeLibraryFeatures) mask |= 32;    // operaciones de biblioteca
                if (IncludeFormingTools) mask |= 64;       // herramientas de conformar
                if (IncludeBoundingBox) mask |= 2048;      // cuadro delimitador
                return mask;
            }
        }

        private sealed class ExportSaveOutcome
        {
            public bool Success;
            public bool Skipped;
            public int Errors;
            public int Warnings;
            public int Attempts;
            public string Message;

            public static ExportSaveOutcome Ok(int warnings)
            {
                return new ExportSaveOutcome
                {
                    Success = true,
                    Warnings = warnings,
                    Message = warnings == 0 ? "OK" : string.Format("OK (avisos {0})", warnings)
                };
            }

            public static ExportSaveOutcome Fail(string message, int errors = 0, int warnings = 0)
            {
                return new ExportSaveOutcome
                {
                    Success = false,
                    Skipped = false,
                    Errors = errors,
                    Warnings = warnings,
                    Message = string.IsNullOrWhiteSpace(message) ? "Error desconocido." : message
                };
            }

            /// <summary>
            /// Skip sets both Success and Skipped flags apart from Fail, so callers can tell an
            /// omitted item from a failed one.
            /// </summary>
            public static ExportSaveOutcome Skip(string message)
            {
                return new ExportSaveOutcome
                {
                    Success = false,
                    Skipped = true,
                    Message = string.IsNullOrWhiteSpace(message) ? "Omitido." : message
                };
            }
        }

        /// <summary>
        /// One line of the export report per file and format, with the attempt count and API error
        /// and warning codes.
        /// </summary>
        private sealed class ExportReportRow
        {
            public DateTime Timestamp;
            public string SourceFile;
            public string ConfigName;
            public string PartNumber;
            public string FormatToken;
            public string DestinationPath;
            public string Status;
            public int Attempts;
            public string Detail;
            public int ErrorCode;
            public int WarningCode;
        }

        private sealed partial class ListViewSubItemComparer : System.Collections.IComparer
        {
            private readonly int _column;
            private readonly SortOrder _order;

            public ListViewSubItemComparer(int column, SortOrder order)
            {
                _column = column;
                _order = order;
            }

        }

        /// <summary>
        /// Layout uses a running yCur offset down the left panel; each section adds its height plus
        /// a gap, so resizing one panel means shifting every later section by the same amount.
        /// </summary>
        private void InitializeComponent()
        {
            // ── Paleta ────────────────────────────────────────────────────────
            var bgDark     = Color.FromArgb(20, 22, 34);
            var bgPanel    = Color.FromArgb(16, 18, 28);
            var bgCtrl     = Color.FromArgb(26, 28, 44);
            var bgToolbar  = Color.FromArgb(14, 16, 24);
            var clrBorder  = Color.FromArgb(38, 42, 62);
            var clrAccent0 = Color.FromArgb(0, 210, 215);   // teal — Origen
            var clrAccent1 = Color.FromArgb(122, 162, 247); // lavanda — Componentes
            var clrAccent2 = Color.FromArgb(255, 107, 53);  // naranja — Ruta
            var clrAccent3 = Color.FromArgb(255, 193, 37);  // amarillo — Formatos
            var clrGreen   = Color.FromArgb(48, 196, 119);  // verde — Iniciar
            var clrRed     = Color.FromArgb(232, 78, 78);   // rojo — Cancelar
            var clrPurple  = Color.FromArgb(160, 110, 255); // violeta — Nombre

            // ── Color de texto para checkboxes y radios ──
            var clrTextPrim = Color.FromArgb(210, 214, 232);
            var clrTextSec  = Color.FromArgb(108, 114, 152);
            var clrCheck    = Color.FromArgb(186, 192, 224);
            var fontSmall = new Font("Segoe UI", 7.5f);
            var fontBold  = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            var fontCheck  = new Font("Segoe UI", 8.0f);
            var layout = new LayoutHelper { clrBorder = clrBorder, clrTextSec = clrTextSec, clrCheck = clrCheck, fontCheck = fontCheck, owner = this, clrTextPrim = clrTextPrim };
            RadioButton CreateWinFormsRadio(string text, int left, int top, int width) => layout.CreateRadio(text, left, top, width);
            CheckBox CreateWinFormsCheckbox(string text, int left, int top, int width) => layout.CreateCheck(text, left, top, width);
            Panel CreateSectionBadge(string text, int top, Color accent) => layout.CreateSectionHeader(text, top, accent);
            AlredexButton CreateToolbarButtonIconOnly(string icon, string main, string sub, Color accent, int x) => layout.CreateToolbarButton(icon, main, sub, accent, x);

            // ── Form ──────────────────────────────────────────────────────────
            Text                = "Export Tool - AlredexTools";
            Size                = new Size(1200, 810);   // ⚙ editar ancho_alto
            MinimumSize         = new Size(1200, 810);
            MaximumSize         = new Size(1200, 810);
            BackColor           = bgDark;
            ForeColor           = clrTextPrim;
            StartPosition       = FormStartPosition.CenterScreen;
            Font                = new Font("Segoe UI", 8.5f);
            FormBorderStyle     = FormBorderStyle.FixedSingle;
            MaximizeBox         = false;
            MinimizeBox         = false;
            Load += FormExportTool_Load;
            DoubleBuffered      = true;
            ResizeRedraw        = true;

            // ── Cabecera: SOLO logo + título ──────────────────────────────────
            var panelHeader = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = bgToolbar };
            panelHeader.Paint += (s, pe) =>
            {
                string hw = "Exportación masiva de documentos SolidWorks";
                AlredexFormTheme.PaintHeader(pe.Graphics, ((Panel)s).ClientRectangle, hw);
            };

            // ── Left panel — ancho fijo, sin scroll ──────────────────────────
            panelLeft            = new Panel { Location=new Point(0, 70), Size=new Size(238, 610), BackColor=bgPanel, AutoScroll=false };
            panelLeft.Paint     += (s, pe) =>
            {
                using var pen = new Pen(clrBorder);
                pe.Graphics.DrawLine(pen, panelLeft.Width-1, 0, panelLeft.Width-1, panelLeft.Height);
            };

            int yCur = 6;

            // ORIGEN (badge sin header bar)
            panelLeft.Controls.Add(CreateSectionBadge("ORIGEN", yCur, clrAccent0));
            yCur += 24;

            // Radio buttons for origen (no visible container, radios manage their own)
            panelOrigenGroup = new Panel { Location=new Point(12,yCur), Size=new Size(218,0), BackColor=Color.Transparent, Visible=false };
            rdnModeloActual = CreateWinFormsRadio("Modelo actual", 0, 0, 200);
            rdnModeloActual.Checked = true;
            rdnModeloActual.CheckedChanged += RdnOrigen_CheckedChanged;
            rdnCarpeta = CreateWinFormsRadio("Carpeta", 0, 18, 200);
            rdnCarpeta.CheckedChanged += RdnOrigen_CheckedChanged;
            rdnDocsAbiertos = CreateWinFormsRadio("Documentos abiertos", 0, 36, 200);
            rdnDocsAbiertos.CheckedChanged += RdnOrigen_CheckedChanged;
            // Tab bar replaces the radios
            tabOrigenSource = new TabControl { Location=new Point(12,yCur), Size=new Size(218,28), Font=new Font("Segoe UI",8.0f) };
            var tpModelo = new TabPage("Modelo actual") { UseVisualStyleBackColor=true };
            var tpCarpeta = new TabPage("Carpeta")      { UseVisualStyleBackColor=true };
            var tpDocs   = new TabPage("Documentos abiertos") { UseVisualStyleBackColor=true };
            tabOrigenSource.TabPages.AddRange(new[] { tpModelo, tpCarpeta, tpDocs });
            tabOrigenSource.SelectedIndexChanged += (s, e2) =>
            {
                switch (tabOrigenSource.SelectedIndex)
                {
                    case 0: rdnModeloActual.Checked = true;  break;
                    case 1: rdnCarpeta.Checked = true;       break;
                    case 2: rdnDocsAbiertos.Checked = true;  break;
                }
            };
            panelLeft.Controls.Add(tabOrigenSource);
            yCur += 34;

            // Carpeta options (con sombreado para distinguir el submenú)
            panelCarpetaOpciones = new Panel { Location=new Point(12,yCur), Size=new Size(218,134), BackColor=Color.FromArgb(18, 20, 32), Visible=false };
            panelCarpetaOpciones.Paint += (s, pe) =>
                AlredexFormTheme.DrawCardBorder(((Panel)s).ClientRectangle, pe.Graphics);

            txtCarpeta = new TextBox { Location=new Point(4,4), Size=new Size(182,20), BackColor=Color.FromArgb(22, 24, 38), ForeColor=clrTextPrim, BorderStyle=BorderStyle.FixedSingle, Font=fontSmall };
            WinApiHelper.SetPlaceholder(txtCarpeta, "Ruta de la carpeta...");
            btnBrowseCarpeta = new Button { Text="…", Location=new Point(188,4), Size=new Size(26,20), BackColor=Color.FromArgb(38, 42, 62), ForeColor=clrTextPrim, FlatStyle=FlatStyle.Flat, Font=fontSmall };
            btnBrowseCarpeta.FlatAppearance.BorderColor = clrBorder;
            btnBrowseCarpeta.Click += BtnBrowseCarpeta_Click;

            chkSubcarpetas = CreateWinFormsCheckbox("Subcarpetas", 4, 28, 200);
            chkSubcarpetas.Checked = true;

            panelCarpetaTipo = new Panel { Location=new Point(4,48), Size=new Size(210,80), BackColor=Color.Transparent };
            rdnEnsamblajesYPiezasCarpeta = CreateWinFormsRadio("Ensamblajes y piezas", 0, 0, 200);
            rdnEnsamblajesYPiezasCarpeta.Checked = true;
            rdnSoloEnsamblajesCarpeta = CreateWinFormsRadio("Solo ensamblajes", 0, 18, 200);
            rdnSoloPiezasCarpeta  = CreateWinFormsRadio("Solo piezas", 0, 36, 200);
            rdnSoloDibujosCarpeta = CreateWinFormsRadio("Solo planos (.slddrw)", 0, 54, 200);
            rdnEnsamblajesYPiezasCarpeta.CheckedChanged += layout.OnCarpetaOpcion1Changed;
            rdnSoloEnsamblajesCarpeta.CheckedChanged += layout.OnCarpetaOpcion2Changed;
            rdnSoloPiezasCarpeta.CheckedChanged  += layout.OnCarpetaOpcion3Changed;
            rdnSoloDibujosCarpeta.CheckedChanged += layout.OnCarpetaOpcion4Changed;
            panelCarpetaTipo.Controls.AddRange(new Control[]{rdnEnsamblajesYPiezasCarpeta,rdnSoloEnsamblajesCarpeta,rdnSoloPiezasCarpeta,rdnSoloDibujosCarpeta});

            panelCarpetaOpciones.Controls.AddRange(new Control[]{txtCarpeta, btnBrowseCarpeta, chkSubcarpetas, panelCarpetaTipo});
            panelLeft.Controls.Add(panelCarpetaOpciones);
            yCur += 140;

            // COMPONENTES (badge)
            panelLeft.Controls.Add(CreateSectionBadge("COMPONENTES", yCur, clrAccent1));
            yCur += 24;

            panelComponentes = new Panel { Location=new Point(12,yCur), Size=new Size(218,170), BackColor=Color.Transparent };
            rdnTodo           = CreateWinFormsRadio("Todo", 0, 0, 200);
            rdnTodo.Checked   = true;
            rdnSoloPiezas     = CreateWinFormsRadio("Solo piezas", 0, 18, 200);
            rdnSoloEnsamblajes = CreateWinFormsRadio("Solo ensamblajes", 0, 36, 200);
            rdnSoloSuperior   = CreateWinFormsRadio("Solo superior (top-level)", 0, 54, 200);
            chkIncluyePlanos  = CreateWinFormsCheckbox("Solo Planos (.slddrw)", 0, 74, 200);

            // Sub-panel "Solo planos:" — se muestra cuando chkIncluyePlanos está marcado
            _panelSoloPlanos = new Panel
            {
                Location  = new Point(0, 94),
                Size      = new Size(214, 72),
                BackColor = Color.FromArgb(18, 20, 32),
                Visible   = false
            };
            _panelSoloPlanos.Paint += (s, pe) =>
                AlredexFormTheme.DrawCardBorder(((Panel)s).ClientRectangle, pe.Graphics);

            var lblPlanos = new Label
            {
                Text      = "Solo planos:",
                Location  = new Point(4, 2),
                Size      = new Size(132, 16),
                ForeColor = clrTextSec,
                Font      = fontBold,
                BackColor = Color.Transparent
            };
            _chkPlanoPdf  = CreateWinFormsCheckbox("PDF",  4,  18, 94);
            _chkPlanoEDrw = CreateWinFormsCheckbox("eDrawings", 106, 18, 100);
            _chkPlanoJpg  = CreateWinFormsCheckbox("JPG",  4,  36, 94);
            _chkPlanoDwg  = CreateWinFormsCheckbox("DWG",  106, 36, 100);
            _chkPlanoDxf  = CreateWinFormsCheckbox("DXF",  4,  54, 94);
            _panelSoloPlanos.Controls.AddRange(new Control[] {
                lblPlanos, _chkPlanoPdf, _chkPlanoEDrw, _chkPlanoJpg, _chkPlanoDwg, _chkPlanoDxf });

            rdnTodo.CheckedChanged           += RdnComponentes_CheckedChanged;
            rdnSoloPiezas.CheckedChanged     += RdnComponentes_CheckedChanged;
            rdnSoloEnsamblajes.CheckedChanged += RdnComponentes_CheckedChanged;
            rdnSoloSuperior.CheckedChanged   += RdnComponentes_CheckedChanged;
            chkIncluyePlanos.CheckedChanged  += layout.OnSoloPlanosChanged;
            panelComponentes.Controls.AddRange(new Control[]{
                rdnTodo, rdnSoloPiezas, rdnSoloEnsamblajes, rdnSoloSuperior,
                chkIncluyePlanos
            });
            panelLeft.Controls.Add(panelComponentes);
            yCur += 176;

            // COMPONENTES DA
            panelComponentesDA = new Panel { Location=new Point(12,yCur), Size=new Size(218,76), BackColor=Color.Transparent, Visible=false };
            rdnTodoDA            = CreateWinFormsRadio("Ensamblajes y piezas", 0, 0, 200);
            rdnTodoDA.Checked    = true;
            rdnSoloEnsamblajesDA = CreateWinFormsRadio("Solo ensamblajes", 0, 18, 200);
            rdnSoloPiezasDA      = CreateWinFormsRadio("Solo piezas", 0, 36, 200);
            rdnSoloPlanosDA      = CreateWinFormsRadio("Solo planos (.slddrw)", 0, 54, 200);
            rdnTodoDA.CheckedChanged            += layout.OnDocsAbiertosOpcion1Changed;
            rdnSoloEnsamblajesDA.CheckedChanged += layout.OnDocsAbiertosOpcion2Changed;
            rdnSoloPiezasDA.CheckedChanged      += layout.OnDocsAbiertosOpcion3Changed;
            rdnSoloPlanosDA.CheckedChanged      += layout.OnDocsAbiertosOpcion4Changed;
            panelComponentesDA.Controls.AddRange(new Control[]{ rdnTodoDA, rdnSoloEnsamblajesDA, rdnSoloPiezasDA, rdnSoloPlanosDA });
            panelLeft.Controls.Add(panelComponentesDA);
            yCur += 82;

            // FORMATOS (badge)
            panelLeft.Controls.Add(CreateSectionBadge("FORMATOS DE SALIDA", yCur, clrAccent3));
            yCur += 24;

            // Sub-section A: Formatos de modelo
            panelFormatosModelo = new Panel { Location=new Point(12,yCur), Size=new Size(218,126), BackColor=Color.FromArgb(18, 20, 32) };
            panelFormatosModelo.Paint += (s, pe) =>
                AlredexFormTheme.DrawCardBorder(((Panel)s).ClientRectangle, pe.Graphics);
            var lblModelo = new Label
            {
                Text      = "Piezas y ensamblajes:",
                Location  = new Point(4, 2),
                Size      = new Size(176, 16),
                ForeColor = clrTextSec,
                Font      = fontBold,
                BackColor = Color.Transparent
            };

            // Grid 2 columnas organizado de forma que el inicio/fin de cada grupo quede ajustado:
            // col1: PDF | IGES | 3MF | Parasolid .X_T | JPEG | 3D PDF   (6 filas)
            // col2: STEP | STL | eDrawings | ACIS .sat | Bitmap .bmp   (5 filas, con espacio vacío al final)
            int colFA = 4;     // col. izquierda (del panelFormatosModelo)
            int colFB = 110;   // col. derecha (del panelFormatosModelo)
            int fw2   = 100;
            int fy    = 18;    // primera fila (ajustado para el label del grupo sin pisarlo)
            int fsp   = 18;    // espaciado entre filas

            chkPDF      = CreateWinFormsCheckbox("PDF",           colFA, fy,       fw2);
            chkSTEP     = CreateWinFormsCheckbox("STEP",          colFB, fy,       fw2);
            fy += fsp;
            chkIGES     = CreateWinFormsCheckbox("IGES",          colFA, fy,       fw2);
            chkSTL      = CreateWinFormsCheckbox("STL",           colFB, fy,       fw2);
            fy += fsp;
            chk3MF      = CreateWinFormsCheckbox("3MF",           colFA, fy,       fw2);
            chkEDrw     = CreateWinFormsCheckbox("eDrawings",     colFB, fy,       fw2);
            fy += fsp;
            chkParasolid= CreateWinFormsCheckbox("Parasolid .X_T",colFA, fy,       fw2);
            chkAcis     = CreateWinFormsCheckbox("ACIS .sat",     colFB, fy,       fw2);
            fy += fsp;
            chkJPEG     = CreateWinFormsCheckbox("JPEG",          colFA, fy,       fw2);
            chkBMP      = CreateWinFormsCheckbox("Bitmap .bmp",   colFB, fy,       fw2);
            fy += fsp;
            chk3DPDF    = CreateWinFormsCheckbox("3D PDF",        colFA, fy,       fw2);

            panelFormatosModelo.Controls.AddRange(new Control[]{
                lblModelo,
                chkPDF,   chkSTEP,
                chkIGES,  chkSTL,
                chk3MF,   chkEDrw,
                chkParasolid, chkAcis,
                chkJPEG,  chkBMP,
                chk3DPDF
            });
            panelLeft.Controls.Add(panelFormatosModelo);
            yCur += 132;

            // Sub-section B: Formatos de plano
            var lblSoloPlanos = new Label { Text="Planos (.slddrw):", Location=new Point(4,2), Size=new Size(156,16), ForeColor=clrTextSec, Font=fontBold, BackColor=Color.Transparent };
            // _panelSoloPlanos: se reubica como sub-sección de FORMATOS DE SALIDA
            _panelSoloPlanos.Controls.Clear();
            _panelSoloPlanos.Location = new Point(12, yCur);
            _panelSoloPlanos.Size     = new Size(218, 74);
            _panelSoloPlanos.Visible  = true;
            _chkPlanoPdf .Location = new Point(4,   18);
            _chkPlanoEDrw.Location = new Point(110, 18);
            _chkPlanoJpg .Location = new Point(4,   36);
            _chkPlanoDwg .Location = new Point(110, 36);
            _chkPlanoDxf .Location = new Point(4,   54);
            _panelSoloPlanos.Controls.AddRange(new Control[]{
                lblSoloPlanos,
                _chkPlanoPdf, _chkPlanoEDrw,
                _chkPlanoJpg, _chkPlanoDwg,
                _chkPlanoDxf});
            panelLeft.Controls.Add(_panelSoloPlanos);
            yCur += 80;
            // chkDXF y chkDWG: invisibles y deshabilitados
            chkDXF      = CreateWinFormsCheckbox("DXF",         0, 0, 10);
            chkDWG      = CreateWinFormsCheckbox("DWG",         0, 0, 10);
            chkDXF.Visible = false; chkDXF.Enabled = false;
            chkDWG.Visible = false; chkDWG.Enabled = false;
            panelLeft.Controls.Add(chkDXF);
            panelLeft.Controls.Add(chkDWG);

            // RUTA SALIDA — sin slot vacío, sin header bar
            panelLeft.Controls.Add(CreateSectionBadge("RUTA DE SALIDA", yCur, clrAccent2));
            yCur += 24;

            panelRutaGroup = new Panel { Location=new Point(12,yCur), Size=new Size(218,62), BackColor=Color.Transparent };
            rdnMismaUbicacion = CreateWinFormsRadio("Misma ubicación", 0, 0, 200);
            rdnMismaUbicacion.Checked = true;
            rdnMismaUbicacion.CheckedChanged += RdnRuta_CheckedChanged;
            rdnRutaPersonalizada = CreateWinFormsRadio("Ruta personalizada", 0, 18, 200);
            rdnRutaPersonalizada.CheckedChanged += RdnRuta_CheckedChanged;
            txtRutaSalida = new TextBox { Location=new Point(0,38), Size=new Size(182,20), BackColor=Color.FromArgb(22, 24, 38), ForeColor=clrTextPrim, BorderStyle=BorderStyle.FixedSingle, Font=fontSmall, Enabled=false };
            WinApiHelper.SetPlaceholder(txtRutaSalida, "Carpeta destino...");
            btnBrowseSalida = new Button { Text="…", Location=new Point(184,38), Size=new Size(26,20), BackColor=Color.FromArgb(38, 42, 62), ForeColor=clrTextPrim, FlatStyle=FlatStyle.Flat, Font=fontSmall, Enabled=false };
            btnBrowseSalida.FlatAppearance.BorderColor = clrBorder;
            btnBrowseSalida.Click += BtnBrowseSalida_Click;
            panelRutaGroup.Controls.AddRange(new Control[]{ rdnMismaUbicacion, rdnRutaPersonalizada, txtRutaSalida, btnBrowseSalida });
            panelLeft.Controls.Add(panelRutaGroup);
            yCur += 66;

            // NOMBRE (badge)
            panelLeft.Controls.Add(CreateSectionBadge("NOMBRE DE ARCHIVO", yCur, clrPurple));
            yCur += 24;

            panelNombreGroup = new Panel { Location=new Point(12,yCur), Size=new Size(218,90), BackColor=Color.Transparent };
            rdnNombreDoc = CreateWinFormsRadio("Nombre documento", 0, 0, 200);
            rdnNombreDoc.Checked = true;
            rdnNombreDocConfig = CreateWinFormsRadio("Nombre + Configuración", 0, 18, 200);
            rdnNumeroPieza = CreateWinFormsRadio("Número de pieza", 0, 36, 200);
            rdnPersonalizado = CreateWinFormsRadio("Propiedad personalizada", 0, 54, 200);
            rdnNombreDoc.CheckedChanged       += RdnNombre_CheckedChanged;
            rdnNombreDocConfig.CheckedChanged += RdnNombre_CheckedChanged;
            rdnNumeroPieza.CheckedChanged     += RdnNombre_CheckedChanged;
            rdnPersonalizado.CheckedChanged   += RdnNombre_CheckedChanged;
            panelPropiedad = new Panel { Location=new Point(0,72), Size=new Size(218,22), BackColor=Color.Transparent, Visible=false };
            lblPropiedad = new Label { Text="Propiedad:", Location=new Point(0,3), Size=new Size(60,16), ForeColor=clrTextSec, Font=fontSmall };
            txtPropiedad = new TextBox { Location=new Point(62,0), Size=new Size(152,20), BackColor=Color.FromArgb(22, 24, 38), ForeColor=clrTextPrim, BorderStyle=BorderStyle.FixedSingle, Font=fontSmall };
            WinApiHelper.SetPlaceholder(txtPropiedad, "Nombre propiedad SW");
            panelPropiedad.Controls.AddRange(new Control[]{ lblPropiedad, txtPropiedad });
            panelNombreGroup.Controls.AddRange(new Control[]{ rdnNombreDoc, rdnNombreDocConfig, rdnNumeroPieza, rdnPersonalizado, panelPropiedad });
            panelLeft.Controls.Add(panelNombreGroup);
            yCur += 100;

            // ── Right panel ——────────────────────────────────────────────────
            panelRight = new Panel { Location=new Point(238, 70), Size=new Size(782,610), BackColor=bgDark };
            panelRight.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Toolbar — layout fijo compacto, izquierda=acciones derecha=ejecución
            panelToolbar = new Panel { Location=new Point(0,0), Size=new Size(782,48), BackColor=bgToolbar };
            panelToolbar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panelToolbar.Paint += (s,pe) => {
                using var pen = new Pen(clrBorder);
                pe.Graphics.DrawLine(pen,0,((Panel)s).Height-1,((Panel)s).Width,((Panel)s).Height-1);
            };

            // Grupo izquierdo — gap 4px
            btnCargar    = CreateToolbarButtonIconOnly("↺", "Recargar", "Lista", clrAccent0, 4);
            btnSelTodos  = CreateToolbarButtonIconOnly("☑", "Seleccionar", "Todos", clrAccent1, 126);
            btnNinguno   = CreateToolbarButtonIconOnly("☐", "Desmarcar", "Todos", clrTextSec, 248);
            btnAbrirUbi  = CreateToolbarButtonIconOnly("📂", "Abrir", "Ubicación", clrAccent3, 370);

            // Grupo derecho
            btnIniciar   = new AlredexButton { IconText="▶", MainText="Iniciar Exportación", SubText="Multi-formato", AccentColor=clrGreen, BaseColor=Color.FromArgb(16,32,22), HoverColor=Color.FromArgb(22,48,30), TextPrimary=clrTextPrim, TextSec=clrTextSec, Location=new Point(496,4), Size=new Size(148,40) };
            btnCancelar  = new AlredexButton { IconText="■", MainText="Cancelar", SubText="Proceso", AccentColor=clrRed, BaseColor=Color.FromArgb(30,14,14), HoverColor=Color.FromArgb(46,18,18), TextPrimary=clrTextPrim, TextSec=clrTextSec, Location=new Point(648,4), Size=new Size(128,40), Enabled=false };

            btnCargar.Click   += BtnCargar_Click;
            btnSelTodos.Click += BtnSelTodos_Click;
            btnNinguno.Click  += BtnNinguno_Click;
            btnAbrirUbi.Click += BtnAbrirUbi_Click;
            btnIniciar.Click  += BtnIniciar_Click;
            btnCancelar.Click += BtnCancelar_Click;

            panelToolbar.Controls.AddRange(new Control[]{ btnCargar, btnSelTodos, btnNinguno, btnAbrirUbi, btnIniciar, btnCancelar });

            // ListView (table-format: columns separated)
            lvExport = new ListView
            {
                Location       = new Point(0,49),
                Size           = new Size(782,530),
                View           = System.Windows.Forms.View.Details,
                FullRowSelect  = true,
                CheckBoxes     = true,
                GridLines      = true,
                BackColor      = Color.FromArgb(18, 20, 30),
                ForeColor      = clrTextPrim,
                BorderStyle    = BorderStyle.None,
                Font           = new Font("Segoe UI",8.0f)
            };
            lvExport.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvExport.Columns.Add("Nombre Archivo", 170, HorizontalAlignment.Left);
            lvExport.Columns.Add("Config / Hoja", 120, HorizontalAlignment.Left);
            lvExport.Columns.Add("N° Pieza", 100, HorizontalAlignment.Left);
            lvExport.Columns.Add("Descripción", 140, HorizontalAlignment.Left);
            lvExport.Columns.Add("Nombre Guardado ✎", 160, HorizontalAlignment.Left);
            lvExport.Columns.Add("Ruta Origen", 220, HorizontalAlignment.Left);
            lvExport.Columns.Add("Ruta Guardado", 220, HorizontalAlignment.Left);
            lvExport.DoubleClick += LvExport_DoubleClick;
            // OwnerDraw activado para el ListView.
            lvExport.OwnerDraw = true;
            lvExport.DrawColumnHeader += (s, de) => de.DrawDefault = true;
            lvExport.DrawItem         += (s, de) => de.DrawDefault = true;
            lvExport.DrawSubItem      += (s, de) => de.DrawDefault = true;

            // ── Barra inferior dentro del panelRight ─────────────────────────
            panelStatusBar = new Panel { Location=new Point(0,580), Size=new Size(782,48), BackColor=Color.FromArgb(10, 11, 18) };
            panelStatusBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panelStatusBar.Paint += (s,pe) => {
                using var block = new SolidBrush(Color.FromArgb(10, 11, 18));
                pe.Graphics.FillRectangle(block, 0, 2, 4, ((Panel)s).Height-4);
            };

            // Progress bar + status label live in their own panel anchored to the
            // bottom edge, spanning the full form width including the left column.
            panelBottomProgress = new Panel
            {
                Location = new Point(0, ClientSize.Height - 42),
                Size     = new Size(ClientSize.Width, 42),
                BackColor = Color.FromArgb(10, 11, 18),
                Anchor   = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            panelBottomProgress.Paint += PanelBottomProgress_Paint;
            progressBar = new ProgressBar
            {
                Location   = new Point(0, 0),
                Size       = new Size(1, 1), // hidden until export starts
                Style      = ProgressBarStyle.Continuous,
                Visible    = false,
                BackColor  = Color.FromArgb(22, 24, 38),
                ForeColor  = clrAccent0
            };
            lblStatus = new Label { Location=new Point(0,0), Size=new Size(1,1), ForeColor=clrTextSec, Font=new Font("Segoe UI",8.5f,FontStyle.Bold), Text="Listo." };
            panelBottomProgress.Controls.AddRange(new Control[]{ progressBar, lblStatus });

            panelRight.Controls.AddRange(new Control[]{ panelToolbar, lvExport, panelStatusBar });

            SuspendLayout();
            Controls.Add(panelHeader);
            Controls.Add(panelLeft);
            Controls.Add(panelRight);
            Controls.Add(panelBottomProgress);
            ResumeLayout(false);
        }
    }
}
