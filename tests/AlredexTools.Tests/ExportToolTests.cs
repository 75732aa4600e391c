/*
 * Runs the export form over an assembly, a part, a drawing and a folder, and checks the files and
 * run report it produces. Open resets the export settings, sends output to a custom folder, and
 * sets every format box to whether its name was passed. Each test therefore exports only the
 * formats it names. Run starts the export and waits for the background worker to finish, then for
 * the start button to come back. After that, `_lastRunReport` holds entries with a Status and a
 * DestinationPath.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class ExportToolTests
    {
        private static FormExportTool Open(SldWorksClass app, string output, params string[] formats)
        {
            AlredexSettings.Current.ExportTool = new ExportToolSettings();
            var form = new FormExportTool(app);
            form.Show();
            // Waits until the form has filled its list, or its status label exists, before any
            // control is changed.
            Ui.PumpUntil(() => Ui.Get<ListView>(form, "lvExport").Items.Count > 0 || Ui.Get<Label>(form, "lblStatus") != null);
            Ui.Get<RadioButton>(form, "rdnRutaPersonalizada").Checked = true;
            Ui.Get<TextBox>(form, "txtRutaSalida").Text = output;
            foreach (var box in new[] { "chkPDF", "chk3DPDF", "chkSTEP", "chkIGES", "chkSTL", "chk3MF", "chkEDrw", "chkParasolid", "chkAcis", "chkJPEG", "chkBMP", "_chkGLB", "_chkGLTF" })
                Ui.Get<CheckBox>(form, box).Checked = formats.Contains(box);
            return form;
        }

        private static void Run(FormExportTool form)
        {
            Ui.Call(form, "IniciarExportacion");
            // Two waits are needed: the worker ends first, and the start button coming back marks
            // that the form has also handled the result.
            Ui.PumpUntil(() => !Ui.Get<System.ComponentModel.BackgroundWorker>(form, "_worker").IsBusy, 30000);
            Ui.PumpUntil(() => Ui.Get<Button>(form, "btnIniciar").Enabled, 5000);
        }

        private static IList Report(FormExportTool form) => Ui.Get<IList>(form, "_lastRunReport");

        [Fact]
        public void ExportsTheModelToSeveralFormatsWithANameTemplate()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            string output = Path.Combine(folder, "out");
            using (var form = Open(app, output, "chkPDF", "chkSTEP", "chkSTL", "_chkGLB"))
            {
                Ui.Get<CheckBox>(form, "_chkEnableAdvancedRename").Checked = true;
                Ui.Get<TextBox>(form, "_txtRenameTemplate").Text = "{Ext}-{ConfigName}";
                Run(form);
                var report = Report(form);
                // Five documents times four formats gives 20 report entries, and each must be OK
                // with its file present.
                Assert.Equal(20, report.Count);
                Assert.All(report.Cast<object>(), r => Assert.Equal("OK", Ui.Get<string>(r, "Status")));
                Assert.All(report.Cast<object>(), r => Assert.True(File.Exists(Ui.Get<string>(r, "DestinationPath"))));
            }
            // Two assemblies and three parts: the template gives the same name, de-duplicated in list order.
            foreach (string name in new[] { "SLDASM-Default.PDF", "SLDASM-Default-2.STEP", "SLDPRT-Default-3.STL", "SLDPRT-Default.GLB" })
                Assert.True(File.Exists(Path.Combine(output, name)), name);
            // The file heads confirm real content: the PDF signature and the "solid " start of an
            // ASCII STL.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(output, "SLDASM-Default.PDF")));
            Assert.StartsWith("solid ", File.ReadAllText(Path.Combine(output, "SLDPRT-Default.STL")));
        }

        [Fact]
        public void TickingOnlyDrawingsListsTheAssemblysDrawingAndEnablesItsFormats()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = Open(app, Path.Combine(folder, "out")))
            {
                // Reloading lists the assembly with its components, five items in all.
                Ui.Call(form, "CargarDocumento");
                Assert.Equal(5, Ui.Get<ListView>(form, "lvExport").Items.Count);
                // Ticking drawings replaces the list with the assembly's drawing, whose path is in
                // subitem 5. It also enables the drawing DWG box and disables STEP.
                Ui.Get<CheckBox>(form, "chkIncluyePlanos").Checked = true;
                var items = Ui.Get<ListView>(form, "lvExport").Items.Cast<ListViewItem>().ToList();
                Assert.Equal(new[] { "soporte.slddrw" }, items.Select(i => Path.GetFileName(i.SubItems[5].Text)));
                Assert.True(Ui.Get<CheckBox>(form, "_chkPlanoDwg").Enabled);
                Assert.False(Ui.Get<CheckBox>(form, "chkSTEP").Enabled);
            }
        }

        [Fact]
        public void ThePartNumberColumnFollowsTheConfigurationsSource()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            using (var form = Open(app, Path.Combine(folder, "out")))
            {
                Ui.Call(form, "CargarDocumento");
                // A new configuration takes its part number from the document name.
                Assert.All(Ui.Get<ListView>(form, "lvExport").Items.Cast<ListViewItem>(), i => Assert.Equal("eje", i.SubItems[2].Text));
            }
        }

        [Fact]
        public void ExportsADrawingToOnePdfPerSheet()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.slddrw");
            string output = Path.Combine(folder, "out");
            using (var form = Open(app, output, "chkPDF"))
            {
                // Sheet mode index 2 writes one PDF per sheet. The two-sheet drawing therefore
                // gives two report entries, named with a --Hoja suffix and the sheet number.
                Ui.Get<ComboBox>(form, "_cmbPdfSheetMode").SelectedIndex = 2;
                Run(form);
                Assert.Equal(2, Report(form).Count);
            }
            var sheet2 = new iTextSharp.text.pdf.PdfReader(Path.Combine(output, "soporte--Hoja2.PDF"));
            Assert.Equal(1, sheet2.NumberOfPages);
            // The second sheet's file has a single page whose content names the sheet and the part
            // shown on it.
            string text = System.Text.Encoding.GetEncoding(1252).GetString(sheet2.GetPageContent(1));
            Assert.Contains("Hoja2", text);
            Assert.Contains("chapa.sldprt", text);
            Assert.True(File.Exists(Path.Combine(output, "soporte--Hoja1.PDF")));
        }

        [Fact]
        public void ExportsAFolderAndWritesTheRunReport()
        {
            // A bare application with no open document is used, because the folder source supplies
            // the models.
            var app = new SldWorksClass();
            string folder = TestEnvironment.CopyModels();
            string output = Path.Combine(folder, "out");
            using (var form = Open(app, output, "chkSTEP"))
            {
                // With subfolders off, only the six model files at the top of the copied folder
                // are listed.
                Ui.Get<CheckBox>(form, "chkSubcarpetas").Checked = false;
                Ui.Get<TextBox>(form, "txtCarpeta").Text = folder;
                Ui.Get<RadioButton>(form, "rdnCarpeta").Checked = true;
                Ui.Call(form, "CargarDocumento");
                Assert.Equal(6, Ui.Get<ListView>(form, "lvExport").Items.Count);
                Run(form);

                var report = Report(form);
                Assert.Equal(6, report.Count);
                Assert.All(report.Cast<object>(), r => Assert.True(File.Exists(Ui.Get<string>(r, "DestinationPath"))));

                string csv = Path.Combine(folder, "report.csv"), json = Path.Combine(folder, "report.json");
                // Both writers take the run's report. The CSV gets a header plus six rows, and the
                // JSON gets an ok count of 6 and six rows.
                Ui.Call(form, "GuardarReporteCsv", csv, report);
                Ui.Call(form, "GuardarReporteJson", json, report);
                string[] lines = File.ReadAllLines(csv);
                Assert.Equal(7, lines.Length);
                Assert.Contains(lines, l => l.Contains("escuadra.STEP"));
                var parsed = JToken.Parse(File.ReadAllText(json));
                Assert.Equal(6, (int)parsed["summary"]["ok"]);
                Assert.Equal(6, ((JArray)parsed["rows"]).Count);
            }
        }
}
}
