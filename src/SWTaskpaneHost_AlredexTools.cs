using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace GarsaLor
{
    /// <summary>
    /// The add-in's task pane: the command palette above a tab control with the tools
    /// ("Herramientas"), the AI agent ("Agente IA") and the licence state ("Licencia"). Every tool is one PaletteAction and one
    /// button; both refuse to run without a licence.
    /// </summary>
    [ComVisible(true)]
    [ProgId("GarsaLor.SWTaskpaneHost_AlredexTools")]
    public partial class SWTaskpaneHost_AlredexTools : UserControl
    {
        internal const string LicenseRequiredMessage = "Esta herramienta requiere licencia activa — ve a la pestaña Licencia.";

        private static readonly Color ClrBack = Color.FromArgb(12, 13, 20);
        private static readonly Color ClrText = Color.FromArgb(228, 230, 244);
        private static readonly Color ClrTextSec = Color.FromArgb(100, 108, 148);
        private static readonly Color ClrAccent = Color.FromArgb(0, 210, 215);
        private static readonly Font FntTool = new Font("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Font FntText = new Font("Segoe UI", 8.5f);

        private readonly AlredexCommandPalette _palette;
        private readonly TabControl _tabs;
        private readonly FlowLayoutPanel _toolButtons;
        private readonly Label _lblLicenseStatus;
        private readonly TextBox _txtMachineId;
        private readonly List<PaletteAction> _tools = new List<PaletteAction>();
        private bool _licensed;

        public SldWorks SwApp { get; set; }

        internal IReadOnlyList<PaletteAction> Tools => _tools;

        public SWTaskpaneHost_AlredexTools()
        {
            BackColor = ClrBack;
            Size = new Size(340, 600);

            _tabs = new TabControl { Dock = DockStyle.Fill };

            var toolsPage = new TabPage("Herramientas") { BackColor = ClrBack };
            _toolButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(8),
                BackColor = ClrBack
            };
            toolsPage.Controls.Add(_toolButtons);

            var licensePage = new TabPage("Licencia") { BackColor = ClrBack };
            _lblLicenseStatus = new Label
            {
                Location = new Point(12, 14),
                Size = new Size(300, 40),
                ForeColor = ClrText,
                Font = FntTool
            };
            var lblMachine = new Label
            {
                Location = new Point(12, 60),
                AutoSize = true,
                ForeColor = ClrTextSec,
                Font = FntText,
                Text = "ID de este equipo (envíalo para obtener una licencia):"
            };
            _txtMachineId = new TextBox
            {
                Location = new Point(12, 82),
                Width = 220,
                ReadOnly = true,
                BackColor = Color.FromArgb(20, 22, 36),
                ForeColor = ClrAccent,
                Font = FntTool
            };
            var lblFile = new Label
            {
                Location = new Point(12, 114),
                Size = new Size(300, 48),
                ForeColor = ClrTextSec,
                Font = FntText,
                Text = "Archivo de licencia: " + LicenseManager.LicenseFilePath
            };
            licensePage.Controls.AddRange(new Control[] { _lblLicenseStatus, lblMachine, _txtMachineId, lblFile });

            _tabs.TabPages.Add(toolsPage);
            _tabs.TabPages.Add(BuildAgentPage());
            _tabs.TabPages.Add(licensePage);

            _palette = new AlredexCommandPalette { Dock = DockStyle.Top };

            Controls.Add(_tabs);
            Controls.Add(_palette);

            RegisterTool("Copiar Ruta", "Copia al portapapeles las rutas del modelo activo", "ruta path copiar portapapeles archivo componentes", "📋", CopyModelPaths);
            RegisterTool("Editor de Metadata", "Edita en bloque número de pieza, descripción, material y revisión", "metadata propiedades custom editar reemplazar revision material descripcion", "✎", () => new FormMetadataEditor(SwApp).Show());
            RegisterTool("Estimador de Coste", "Precio de la pieza o ensamblaje activo: tarifas, lote, presupuesto PDF", "coste costo precio presupuesto cotizacion tarifa estimador pdf", "$", () => new FormEstimadorCoste(SwApp).Show());
            RegisterTool("Lista de Producción", "Piezas a fabricar del ensamblaje: cantidades, chapas, desarrollos", "produccion fabricacion chapa desarrollo cantidades lista despiece nesting", "☰", () => new FormListaProduccion(SwApp).Show());
            RegisterTool("BOM Avanzado", "Lista de materiales del ensamblaje: tipos, columnas, edición y exportación", "bom lista materiales despiece ensamblaje exportar excel", "▤", () => new FormBOM(SwApp).Show());
            RegisterTool("Export Tool", "Exportación masiva de modelos y planos a PDF, STEP, DXF, GLB…", "exportar lote masivo pdf step iges stl dxf dwg glb planos carpeta", "⇪", () => new FormExportTool(SwApp).Show());
            RegisterTool("Exportar Chapas DXF/DWG", "Desarrollos de chapa a DXF o DWG con material, espesor y cantidad", "chapa dxf dwg desplegado flat laser corte exportar", "⬚", () => new FormExportarChapaDXF(SwApp).Show());
            RegisterTool("Exportar 3DCIM", "GLB y archivo 3DCIM del ensamblaje activo con su árbol y propiedades", "3dcim glb visor ensamblaje nodos exportar", "◈", () => new FormExportar3DCIM(SwApp).Show());
            RegisterTool("Web Viewer / Export glTF", "Página HTML con visor 3D, GLB y anotaciones del modelo", "web visor html gltf glb navegador 3d compartir", "◎", () => new FormWebViewer(SwApp).Show());
            RegisterTool("Exportar Modelo 3D a HTML", "HTML de eDrawings del modelo activo", "html edrawings exportar 3d navegador", "⌂", () => new FormExportarHTML(SwApp).Show());
            RegisterTool("Generador de Planos", "Planos de la pieza o de los componentes del ensamblaje: vistas, escala, PDF/DXF/DWG", "plano dibujo drawing vistas escala generar slddrw pdf", "▭", () => new FormGeneradorPlanos(SwApp).Show());
            RegisterTool("Propiedades & Masa", "Masa, volumen, área y centro de gravedad por configuración", "masa peso volumen area cdg densidad configuraciones", "⚖", () => new FormAnalisisPropiedades(SwApp).Show());

            ApplyLicense(false, LicenseManager.Status, LicenseManager.MachineId);
        }

        /// <summary>Shows the licence state on the Licencia tab and lets the palette and buttons run tools only when licensed.</summary>
        internal void ApplyLicense(bool licensed, string status, string machineId)
        {
            _licensed = licensed;
            _palette.SetLicensed(licensed);
            _lblLicenseStatus.Text = licensed ? "✔ " + status : "✖ " + status;
            _lblLicenseStatus.ForeColor = licensed ? Color.FromArgb(0, 200, 140) : Color.FromArgb(235, 80, 80);
            _txtMachineId.Text = machineId;
        }

        private void RegisterTool(string name, string description, string keywords, string icon, Action open)
        {
            var action = new PaletteAction
            {
                Name = name,
                Description = description,
                Keywords = keywords,
                Icon = icon,
                RequiresLicense = true,
                Execute = () => OpenTool(name, open)
            };
            _tools.Add(action);
            _palette.RegisterAction(action);

            var button = new AlredexModernButton
            {
                Text = icon + "  " + name,
                TextAlign = ContentAlignment.MiddleLeft,
                Size = new Size(290, 36),
                Font = FntTool,
                AccentColor = ClrAccent,
                Margin = new Padding(0, 0, 0, 6)
            };
            button.Click += (s, e) => RunAction(action);
            _toolButtons.Controls.Add(button);
        }

        /// <summary>The buttons follow the palette's rule: a tool that needs the licence is refused without it.</summary>
        private void RunAction(PaletteAction action)
        {
            if (action.RequiresLicense && !_licensed)
            {
                AlredexToast.ShowOnRoot(this, LicenseRequiredMessage, ToastType.Warning, 4000);
                return;
            }
            action.Execute?.Invoke();
        }

        /// <summary>A form whose constructor refuses the active document says why in a toast.</summary>
        private void OpenTool(string name, Action open)
        {
            try
            {
                if (SwApp == null) throw new InvalidOperationException("SolidWorks no está disponible.");
                open();
            }
            catch (InvalidOperationException ex)
            {
                AlredexToast.ShowOnRoot(this, ex.Message, ToastType.Warning, 4000);
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Taskpane", name);
                AlredexToast.ShowOnRoot(this, "Error al abrir " + name + ": " + ex.Message, ToastType.Error, 4000);
            }
        }

        private void CopyModelPaths()
        {
            ModelDoc2 model = SwApp.ActiveDoc as ModelDoc2;
            if (model == null) throw new InvalidOperationException("No hay ningún documento activo.");
            using (var dialog = new FormCopiarRutaConfirm(include => GetModelPaths(model, include), model is AssemblyDoc))
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                Clipboard.SetText(dialog.SelectedRoutesText);
                AlredexToast.ShowOnRoot(this, "Rutas copiadas al portapapeles.", ToastType.Success, 3000);
            }
        }

        /// <summary>The model's own file and, when asked, the files of every component at every level.</summary>
        internal static IReadOnlyList<string> GetModelPaths(ModelDoc2 model, bool includeInternals)
        {
            var paths = new List<string> { model.GetPathName() };
            if (includeInternals && model is AssemblyDoc assembly && assembly.GetComponents(false) is object[] components)
                paths.AddRange(components.OfType<Component2>().Select(c => c.GetPathName()));
            return paths;
        }
    }
}
