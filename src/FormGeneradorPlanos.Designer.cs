using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public partial class FormGeneradorPlanos : Form
    {
        #region Controls

        // Diseño SolidWorks (compacto, grid nítido, paletas con acento)
        #region Design
        private static readonly System.Drawing.Color ClrBg        = System.Drawing.Color.FromArgb(14, 15, 23);
        private static readonly System.Drawing.Color ClrCard      = System.Drawing.Color.FromArgb(20, 22, 36);
        private static readonly System.Drawing.Color ClrCard2     = System.Drawing.Color.FromArgb(17, 19, 30);
        private static readonly System.Drawing.Color ClrBorder    = System.Drawing.Color.FromArgb(32, 35, 54);
        private static readonly System.Drawing.Color ClrCyan      = System.Drawing.Color.FromArgb(0, 210, 215);   // identidad DranoNor
        private static readonly System.Drawing.Color ClrGreen     = System.Drawing.Color.FromArgb(48, 196, 119);  // Pieza
        private static readonly System.Drawing.Color ClrAmber     = System.Drawing.Color.FromArgb(255, 193, 37);  // Ensamblaje
        private static readonly System.Drawing.Color ClrRed       = System.Drawing.Color.FromArgb(232, 78, 78);
        private static readonly System.Drawing.Color ClrBlue      = System.Drawing.Color.FromArgb(122, 162, 247);
        private static readonly System.Drawing.Color ClrViolet    = System.Drawing.Color.FromArgb(160, 110, 255);
        private static readonly System.Drawing.Color ClrOrange    = System.Drawing.Color.FromArgb(255, 140, 50);
        private static readonly System.Drawing.Color ClrTextPrim  = System.Drawing.Color.FromArgb(228, 230, 244);
        private static readonly System.Drawing.Color ClrTextSec   = System.Drawing.Color.FromArgb(110, 115, 155);

        private static readonly System.Drawing.Font FntTitle   = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold);
        private static readonly System.Drawing.Font FntSub     = new System.Drawing.Font("Segoe UI", 9f);
        private static readonly System.Drawing.Font FntSmallB  = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
        private static readonly System.Drawing.Font FntMini    = new System.Drawing.Font("Segoe UI", 8f);
        private static readonly System.Drawing.Font FntTiny    = new System.Drawing.Font("Segoe UI", 6.8f);
        private static readonly System.Drawing.Font FntSmall   = new System.Drawing.Font("Segoe UI", 9f);
        private static readonly System.Drawing.Font FntCheck   = new System.Drawing.Font("Segoe UI", 9.5f);
        #endregion

        private void InitializeComponent()
        {
            this.Text = "Generador de Planos - DranoNor";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.TopMost = true;
            this.BackColor = ClrBg;
            this.Font = FntCheck;
            this.DoubleBuffered = true;
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoScroll = false;
            this.ClientSize = new System.Drawing.Size(W, _initialClientHeight);
            this.MinimumSize = new System.Drawing.Size(W + 16, Math.Max(760, _initialClientHeight + 32));
            this.MaximumSize = new System.Drawing.Size(W + 16, Screen.PrimaryScreen?.WorkingArea.Height ?? 1400);

            // Layout en dos columnas: a la izquierda las vistas y los formatos, a la
            // derecha la previsualización de la hoja (al menos un tercio del ancho).
            int cw = W - 32;
            int gap = 12;
            int minRight = 320;
            int previewW = Math.Max(minRight, cw / 3);
            int leftW   = cw - previewW - gap;
            int rightX  = 16 + leftW + gap;

            int y = 0;

            // ── Header ──
            var pnlHeader = new Panel { Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(W, 70),
                                        BackColor = System.Drawing.Color.FromArgb(10, 11, 18) };
            pnlHeader.Paint += PaintHeader;
            y = 70;

            // ════════════════════════════════════════════════════════════════
            // FILA 1: MODELO + PLANTILLA (foco principal del diálogo)
            // ════════════════════════════════════════════════════════════════
            var pModelo = MkSection("MODELO Y CONFIGURACIÓN", y + 8, ClrCyan);
            y += 30;

            var lblConfig = MkLabel("Configuración:", 16, y + 4);
            _cbConfig = MkCombo(116, y, 220);

            var lblTipo = MkLabel(_isAssembly ? "Ensamblaje" : "Pieza", 352, y + 4);
            lblTipo.ForeColor = _isAssembly ? ClrAmber : ClrGreen;
            lblTipo.Font = FntSmallB;
            y += 32;

            var pPlantilla = MkSection("PLANTILLA DE PLANO", y + 4, ClrViolet);
            y += 26;

            var lblTemplate = MkLabel("Archivo:", 16, y + 4);
            _txtTemplate = new TextBox
            {
                Location = new System.Drawing.Point(76, y), Size = new System.Drawing.Size(cw - 100, 22),
                BackColor = ClrCard, ForeColor = ClrTextPrim, BorderStyle = BorderStyle.FixedSingle, Font = FntSmall
            };
            _btnBrowseTemplate = MkBtnTiny("...", 16 + cw - 32, y, 32, 22, ClrCard, ClrTextSec);
            _btnBrowseTemplate.Click += BtnBrowseTemplate_Click;
            y += 30;

            // ════════════════════════════════════════════════════════════════
            // COMPONENTES DETECTADOS (con la lista de pieces del doc activa)
            // ════════════════════════════════════════════════════════════════
            var pCompHeader = MkSection(_isAssembly ? "PIEZAS DEL ENSAMBLAJE" : "MODELO A PROCESAR", y + 4, ClrAmber);
            y += 26;

            // Botón de opciones de cotas y anotaciones, en la misma fila y a la
            // izquierda de los botones de selección.
            int annBtnX = 16 + cw - 272;
            _btnAnnotationOptions = MkBtnTiny("▤", annBtnX, y, 24, 20, ClrCard, ClrBlue);
            _btnAnnotationOptions.Font = new Font("Segoe UI Symbol", 9f, FontStyle.Bold);
            _btnAnnotationOptions.Click += BtnAnnotationOptions_Click;
            var annTip = new ToolTip();
            annTip.SetToolTip(_btnAnnotationOptions, "Opciones de cotas y anotaciones");

            var btnAll = MkBtnTiny("Marcar Todos", 16 + cw - 242, y, 86, 20, ClrCard, ClrGreen);
            btnAll.Font = FntMini;
            btnAll.Click += BtnSelectAll_Click;
            var btnNone = MkBtnTiny("Desmarcar", 16 + cw - 148, y, 70, 20, ClrCard, ClrRed);
            btnNone.Font = FntMini;
            btnNone.Click += BtnSelectNone_Click;
            var btnSinPlano = MkBtnTiny("Sin Plano", 16 + cw - 70, y, 70, 20, ClrCard, ClrAmber);
            btnSinPlano.Font = FntMini;
            btnSinPlano.Click += BtnCompSinPlano_Click;

            Label lblHint = null;
            if (_isAssembly)
            {
                _rbTodo = new RadioButton
                {
                    Text = "Todo", Checked = true, Location = new System.Drawing.Point(16, y),
                    Size = new System.Drawing.Size(60, 20), ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
                };
                _rbSoloNivel = new RadioButton
                {
                    Text = "Solo Nivel Superior", Location = new System.Drawing.Point(84, y),
                    Size = new System.Drawing.Size(130, 20), ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
                };
                _rbSoloPiezas = new RadioButton
                {
                    Text = "Solo Piezas", Location = new System.Drawing.Point(222, y),
                    Size = new System.Drawing.Size(90, 20), ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
                };
                _chkToolBox = new CheckBox
                {
                    Text = "Incluir ToolBox", Location = new System.Drawing.Point(16, y + 22),
                    Size = new System.Drawing.Size(120, 18), ForeColor = ClrTextSec, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
                };
                var scopeTip = new ToolTip();
                scopeTip.SetToolTip(_rbTodo, "Detecta ensamblajes, subcomponentes y piezas del ensamblaje actual.");
                scopeTip.SetToolTip(_rbSoloNivel, "Detecta solo los componentes de primer nivel del ensamblaje.");
                scopeTip.SetToolTip(_rbSoloPiezas, "Detecta solo piezas del ensamblaje actual y de los subensamblajes.");
                scopeTip.SetToolTip(_chkToolBox, "Incluye componentes creados con la herramienta Toolbox de SolidWorks.");
                _rbTodo.CheckedChanged += RbTodo_CheckedChanged;
                _rbSoloNivel.CheckedChanged += RbSoloNivel_CheckedChanged;
                _rbSoloPiezas.CheckedChanged += RbSoloPiezas_CheckedChanged;
                _chkToolBox.CheckedChanged += ChkToolBox_CheckedChanged;
                y += TileW;
            }
            else
            {
                lblHint = new Label
                {
                    Text = "Selecciona el modelo en la tabla y ajusta el nombre guardado si lo deseas.",
                    Font = FntMini, ForeColor = System.Drawing.Color.FromArgb(90, 98, 130), BackColor = System.Drawing.Color.Transparent,
                    Location = new System.Drawing.Point(16, y + 2), Size = new System.Drawing.Size(leftW, 18)
                };
                y += 26;
            }

            _dgvComponents = new DataGridView
            {
                Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(cw, 190),
                BackgroundColor = ClrCard2, GridColor = ClrBorder,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
                Font = FntSmall,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(26, 28, 44), ForeColor = ClrTextPrim, Font = FntSmall,
                    Padding = new Padding(2)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = ClrCard2, ForeColor = ClrTextPrim, Font = FntSmall,
                    SelectionBackColor = System.Drawing.Color.FromArgb(40, 62, 100), SelectionForeColor = ClrTextPrim
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(22, 24, 38), ForeColor = ClrTextPrim, Font = FntSmall,
                    SelectionBackColor = System.Drawing.Color.FromArgb(40, 62, 100), SelectionForeColor = ClrTextPrim
                },
                RowTemplate = { Height = 22 },
                ColumnHeadersHeight = 24,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ScrollBars = ScrollBars.Both
            };
            _dgvComponents.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Name = "chk", Width = 28, MinimumWidth = 28, Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre Archivo", Name = "nombre", Width = 160, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Configuración", Name = "config", Width = 110, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Número de pieza", Name = "numpieza", Width = 120, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descripción", Name = "desc", Width = 100, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Formato", Name = "formato", Width = 130, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Existe Plano", Name = "existe", Width = 80, ReadOnly = true });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre Guardado", Name = "nomguard", Width = 160, ReadOnly = false });
            _dgvComponents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ruta", Name = "ruta", Width = 250, ReadOnly = true });
            y += 198;

            // ════════════════════════════════════════════════════════════════
            // FILA 3: NOMBRE GUARDADO + OPCIONES DE PLANTILLA (ensamblaje)
            // ════════════════════════════════════════════════════════════════
            var pNomGuard = MkSection("NOMBRE GUARDADO", y + 4, ClrViolet);
            y += 26;

            _rbNomDoc = new RadioButton
            {
                Text = "Nombre del documento", Location = new System.Drawing.Point(16, y),
                Size = new System.Drawing.Size(190, 20), ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
            };
            _rbNomConfig = new RadioButton
            {
                Text = "Nombre de la configuración activa", Location = new System.Drawing.Point(214, y),
                Size = new System.Drawing.Size(220, 20), ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
            };
            _rbNumPieza = new RadioButton
            {
                Text = "Número de pieza", Location = new System.Drawing.Point(442, y),
                Size = new System.Drawing.Size(130, 20), Checked = true,
                ForeColor = ClrTextPrim, BackColor = System.Drawing.Color.Transparent, Font = FntSmall
            };
            _rbNomDoc.CheckedChanged += RbNomDoc_CheckedChanged;
            _rbNomConfig.CheckedChanged += RbNomConfig_CheckedChanged;
            _rbNumPieza.CheckedChanged += RbNumPieza_CheckedChanged;
            y += 28;

            Panel pPlantAsm = null;

            Label lblTplAsm = null, lblTplPieza = null;
            Button btnTplAsmLib = null, btnTplPiezaLib = null;

            if (_isAssembly)
            {
                pPlantAsm = MkSection("OPCIONES DE PLANTILLA", y + 4, ClrCyan);
                y += 26;

                _chkMismaPlantilla = MkCheck("Misma plantilla para todos", 16, y, true);
                _chkMismaPlantilla.Size = new System.Drawing.Size(210, 20);
                y += TileH;

                // Plantillas en la misma fila: dos columnas del mismo ancho, cada una
                // con su combo y su botón para añadir plantillas.
                int rowY = y;
                const int btnW = 28;
                const int btnSep = 4;
                int colGap = 14;
                int comboW = Math.Max(180, (cw - colGap - (btnW + btnSep) * 2) / 2);
                int folderX = 16;
                int folderXR = folderX + comboW + btnW + btnSep + colGap;
                int comboY = rowY + 16;

                lblTplAsm = MkLabel("Plantilla para ensamblajes", folderX, rowY + 1);
                _cbTplAsm = new ComboBox
                {
                    Location = new System.Drawing.Point(folderX, comboY), Size = new System.Drawing.Size(comboW, 22),
                    DropDownStyle = ComboBoxStyle.DropDownList, BackColor = ClrCard, ForeColor = ClrTextPrim,
                    Font = FntSmall, Enabled = false
                };
                btnTplAsmLib = MkBtnTiny("...", folderX + comboW + btnSep, comboY, btnW, 22, ClrCard, ClrTextSec);
                btnTplAsmLib.Click += BtnAddTemplateAsm_Click;

                lblTplPieza = MkLabel("Plantilla para piezas", folderXR, rowY + 1);
                _cbTplPieza = new ComboBox
                {
                    Location = new System.Drawing.Point(folderXR, comboY), Size = new System.Drawing.Size(comboW, 22),
                    DropDownStyle = ComboBoxStyle.DropDownList, BackColor = ClrCard, ForeColor = ClrTextPrim,
                    Font = FntSmall, Enabled = false
                };
                btnTplPiezaLib = MkBtnTiny("...", folderXR + comboW + btnSep, comboY, btnW, 22, ClrCard, ClrTextSec);
                btnTplPiezaLib.Click += BtnAddTemplatePieza_Click;

                _chkMismaPlantilla.CheckedChanged += ChkMismaPlantilla_CheckedChanged;
                _cbTplAsm.SelectedIndexChanged += CbTplAsm_SelectedIndexChanged;
                _cbTplPieza.SelectedIndexChanged += CbTplPieza_SelectedIndexChanged;

                y += 44;
            }

            // ════════════════════════════════════════════════════════════════
            // FILA 4: VISTAS (izq) + PREVISUALIZACIÓN / ORIENTACIÓN (der)
            // ════════════════════════════════════════════════════════════════
            var pVistasTitle = MkSection("VISTAS Y PREVISUALIZACIÓN", y + 4, ClrBlue);
            y += 26;

            // Vistas a la IZQ
            int viewsHeaderY = y;
            int viewsPanelH = 84;
            int yPrev = 240;

            var lblVistas = MkLabel("Vistas a incluir", 16, viewsHeaderY + 2);
            lblVistas.ForeColor = ClrTextSec;
            var btnAllViews = MkBtnTiny("Todas", 16 + leftW - 120, viewsHeaderY, 52, 20, ClrCard, ClrBlue);
            btnAllViews.Font = FntMini;
            btnAllViews.Click += BtnSelectAllViews_Click;
            var btnNoViews = MkBtnTiny("Ninguna", 16 + leftW - 62, viewsHeaderY, 62, 20, ClrCard, ClrTextSec);
            btnNoViews.Font = FntMini;
            btnNoViews.Click += BtnSelectNoViews_Click;

            _panelViews = new Panel
            {
                Location = new System.Drawing.Point(16, viewsHeaderY + 22), Size = new System.Drawing.Size(leftW, viewsPanelH),
                BackColor = ClrCard2
            };
            _panelViews.Paint += (s, e2) =>
            {
                e2.Graphics.DrawRectangle(new Pen(ClrBorder), 0, 0, _panelViews.Width - 1, _panelViews.Height - 1);
            };

            // Columna derecha: orientación y previsualización de la hoja
            var lblPreviewOrient = MkLabel("Orientación:", rightX, viewsHeaderY + 3);
            _cbPreviewOrientation = MkCombo(rightX + 72, viewsHeaderY, 128);
            _cbPreviewOrientation.Items.AddRange(new object[] { "Horizontal", "Vertical" });
            _cbPreviewOrientation.SelectedIndex = 0;
            _cbPreviewOrientation.SelectedIndexChanged += CbPreviewOrientation_Changed;

            _btnResetPositions = MkBtnTiny("Resetear", rightX + previewW - 88, viewsHeaderY, 88, 22, ClrCard, ClrTextSec);
            _btnResetPositions.Font = FntMini;
            _btnResetPositions.Click += BtnResetPositions_Click;

            _panelPreview = new Panel
            {
                Location = new System.Drawing.Point(rightX, viewsHeaderY + 30), Size = new System.Drawing.Size(previewW, yPrev),
                BackColor = ClrCard, Cursor = Cursors.Default
            };
            _panelPreview.Paint += PaintPreview;
            _panelPreview.MouseDown += PreviewMouseDown;
            _panelPreview.MouseMove += PreviewMouseMove;
            _panelPreview.MouseUp += PreviewMouseUp;
            var previewTip = new ToolTip();
            previewTip.SetToolTip(_panelPreview, "Arrastra las vistas para reposicionarlas en la hoja del plano.");

            // ════════════════════════════════════════════════════════════════
            // FILA 5: FORMATOS + OPCIONES + CARPETA + GENERAR
            // ════════════════════════════════════════════════════════════════
            int formatsY = _panelViews.Top + _panelViews.Height + 28;
            var pFormatos = MkSection("", formatsY, ClrOrange);
            int chkY = formatsY + 22;

            _chkSaveSlddrw = MkCheck("Guardar plano (.SLDDRW)", 16, chkY, true); _chkSaveSlddrw.Size = new System.Drawing.Size(190, 22);
            _chkExportPdf = MkCheck("Exportar PDF", 206, chkY, true);             _chkExportPdf.Size = new System.Drawing.Size(110, 22);
            _chkExportDxf = MkCheck("Exportar DXF", 316, chkY, false);           _chkExportDxf.Size = new System.Drawing.Size(110, 22);
            _chkExportDwg = MkCheck("Exportar DWG", 426, chkY, false);           _chkExportDwg.Size = new System.Drawing.Size(120, 22);
            chkY += 26;

            var lblScale2 = MkLabel("Escala:", 16, chkY + 4);
            _cbGlobalScale = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown, Font = FntSmall, BackColor = ClrCard, ForeColor = ClrTextPrim,
                FlatStyle = FlatStyle.Flat, Location = new System.Drawing.Point(62, chkY), Size = new System.Drawing.Size(110, 24), DropDownWidth = 110
            };
            _cbGlobalScale.Items.AddRange(new object[] { "Automática", "5:1", "4:1", "2:1", "1:1", "1:2", "1:2.5", "1:4", "1:5", "1:10", "1:20", "1:25", "1:50", "1:100", "1:200", "1:500" });
            _cbGlobalScale.SelectedIndex = 0;
            var scaleTip = new ToolTip();
            scaleTip.SetToolTip(_cbGlobalScale,
                "Escala global de las vistas.\r\n" +
                "'Automática' calcula la escala óptima según el tamaño del modelo y la hoja activa.\r\n" +
                "Puedes escribir una escala personalizada (ej: 1:3, 2.5:1).");

            _chkSobreescribir = MkCheck("Sobreescribir archivos existentes", 196, chkY + 2, false); _chkSobreescribir.Size = new System.Drawing.Size(215, 22);

            // Log de exportación: a la derecha de "Sobreescribir archivos existentes",
            // compartiendo la misma fila.
            int logX = _chkSobreescribir.Left + _chkSobreescribir.Width + 8;
            int logW = Math.Max(180, leftW - (logX - 16));
            _chkGenerarLogExport = MkCheck("Generar log de exportación", logX, chkY + 2, false); _chkGenerarLogExport.Size = new System.Drawing.Size(logW, 22);
            chkY += 28;

            _chkOpenAfter = MkCheck("Dejar el plano abierto en SolidWorks al terminar", 16, chkY, true); _chkOpenAfter.Size = new System.Drawing.Size(leftW, 22);
            chkY += 30;

            var lblOut = MkLabel("Carpeta de salida:", 16, chkY + 4);
            _txtOutputFolder = new TextBox
            {
                Location = new System.Drawing.Point(136, chkY), Size = new System.Drawing.Size(leftW - 160, TileH),
                BackColor = ClrCard, ForeColor = ClrTextPrim, BorderStyle = BorderStyle.FixedSingle, Font = FntSmall
            };
            _btnBrowseOutput = MkBtnTiny("...", 16 + leftW - 32, chkY, 32, TileH, ClrCard, ClrTextSec);
            _btnBrowseOutput.Click += BtnBrowseOutput_Click;
            chkY += 34;

            // Alto del área de trabajo = máximo entre la columna izquierda (Formatos) y la derecha (Preview)
            int previewBottom = viewsHeaderY + 30 + yPrev;  // fin del Preview
            y = Math.Max(chkY + 10, previewBottom + 10);

            var pnlSep = new Panel { Location = new System.Drawing.Point(0, y), Size = new System.Drawing.Size(W, 1), BackColor = ClrBorder };
            y += 8;

            // ── Estado ──
            _lblStatus = new Label
            {
                Text = "Configura las opciones y pulsa \"Generar Plano\".",
                Font = FntSmall, ForeColor = ClrTextSec, BackColor = System.Drawing.Color.Transparent,
                Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(cw, 18)
            };
            y += 22;

            // ── Botones ──
            _btnGenerate = MkBtn("Generar Plano", 16, y, 200, 34, System.Drawing.Color.FromArgb(16, 32, 22), ClrGreen);
            _btnGenerate.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _btnGenerate.Click += BtnGenerate_Click;

            _btnClose = MkBtn("Cerrar", 16 + cw - 90, y, 90, 34, ClrCard, ClrTextSec);
            _btnClose.Click += (s, e2) => this.Close();

            // ── Add controls ──
            this.SuspendLayout();
            this.Controls.Add(pnlHeader);
            this.Controls.Add(pModelo);
            this.Controls.Add(lblConfig);
            this.Controls.Add(_cbConfig);
            this.Controls.Add(lblTipo);
            this.Controls.Add(pPlantilla);
            this.Controls.Add(lblTemplate);
            this.Controls.Add(_txtTemplate);
            this.Controls.Add(_btnBrowseTemplate);
            this.Controls.Add(pCompHeader);
            if (_rbTodo != null) this.Controls.Add(_rbTodo);
            if (_rbSoloNivel != null) this.Controls.Add(_rbSoloNivel);
            if (_rbSoloPiezas != null) this.Controls.Add(_rbSoloPiezas);
            if (_chkToolBox != null) this.Controls.Add(_chkToolBox);
            if (lblHint != null) this.Controls.Add(lblHint);
            this.Controls.Add(_btnAnnotationOptions);
            this.Controls.Add(btnAll);
            this.Controls.Add(btnNone);
            this.Controls.Add(btnSinPlano);
            this.Controls.Add(_dgvComponents);
            this.Controls.Add(pNomGuard);
            var pNomRadios = new Panel { Location = new System.Drawing.Point(0, _rbNomDoc.Top), Size = new System.Drawing.Size(580, 20), BackColor = System.Drawing.Color.Transparent };
            foreach (var rb in new[] { _rbNomDoc, _rbNomConfig, _rbNumPieza }) { rb.Top = 0; pNomRadios.Controls.Add(rb); }
            this.Controls.Add(pNomRadios);
            if (pPlantAsm != null) this.Controls.Add(pPlantAsm);
            if (_chkMismaPlantilla != null) this.Controls.Add(_chkMismaPlantilla);
            if (lblTplAsm != null) this.Controls.Add(lblTplAsm);
            if (_cbTplAsm != null) this.Controls.Add(_cbTplAsm);
            if (btnTplAsmLib != null) this.Controls.Add(btnTplAsmLib);
            if (lblTplPieza != null) this.Controls.Add(lblTplPieza);
            if (_cbTplPieza != null) this.Controls.Add(_cbTplPieza);
            if (btnTplPiezaLib != null) this.Controls.Add(btnTplPiezaLib);
            this.Controls.Add(pVistasTitle);
            this.Controls.Add(lblVistas);
            this.Controls.Add(btnAllViews);
            this.Controls.Add(btnNoViews);
            this.Controls.Add(_panelViews);
            this.Controls.Add(lblPreviewOrient);
            this.Controls.Add(_cbPreviewOrientation);
            this.Controls.Add(_btnResetPositions);
            this.Controls.Add(_panelPreview);
            this.Controls.Add(pFormatos);
            this.Controls.Add(_chkSaveSlddrw);
            this.Controls.Add(_chkExportPdf);
            this.Controls.Add(_chkExportDxf);
            this.Controls.Add(_chkExportDwg);
            this.Controls.Add(lblScale2);
            this.Controls.Add(_cbGlobalScale);
            this.Controls.Add(_chkSobreescribir);
            this.Controls.Add(_chkGenerarLogExport);
            this.Controls.Add(_chkOpenAfter);
            this.Controls.Add(lblOut);
            this.Controls.Add(_txtOutputFolder);
            this.Controls.Add(_btnBrowseOutput);
            this.Controls.Add(pnlSep);
            this.Controls.Add(_lblStatus);
            this.Controls.Add(_btnGenerate);
            this.Controls.Add(_btnClose);

            int usedBottom = y + 56; // estado + botones
            if (this.ClientSize.Height < usedBottom)
                this.ClientSize = new System.Drawing.Size(W, usedBottom);
            this.MinimumSize = new System.Drawing.Size(W + 16, Math.Max(this.MinimumSize.Height, usedBottom + 32));
            this.ResumeLayout(false);
        }

        private static void AddAssemblyTemplateDir(string dir, ref TemplateFolderSet cat)
        {
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                cat.dirs.Add(dir);
        }

        #endregion

    }
}
