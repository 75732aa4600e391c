/*
 * Drives the drawing generator form on a part and on an assembly and checks the drawing, PDF and
 * DXF files it writes. Open resets the generator settings, sets the output folder and sets a scale
 * text, which is either a ratio or the automatic choice. Drawing reads each written .SLDDRW back
 * as JSON to inspect sheets, views, scales and dimensions. One test also reopens a drawing through
 * SolidWorks to check the scales stored on its views. Components are picked in the grid with Check
 * before the generate handler runs.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;
using View = SolidWorks.Interop.sldworks.View;

namespace AlredexTools.Tests
{
    public class DrawingGeneratorTests
    {
        private static FormGeneradorPlanos Open(SldWorksClass app, string output, string scale)
        {
            // Fresh settings keep view choices and options saved by an earlier test from changing
            // this one.
            AlredexSettings.Current.GeneradorPlanos = new GeneradorPlanosSettings();
            var form = new FormGeneradorPlanos(app);
            form.Show();
            Directory.CreateDirectory(output);
            Ui.Get<TextBox>(form, "_txtOutputFolder").Text = output;
            Ui.Get<ComboBox>(form, "_cbGlobalScale").Text = scale;
            return form;
        }

        private static void Check(FormGeneradorPlanos form, params string[] files)
        {
            var grid = Ui.Get<DataGridView>(form, "_dgvComponents");
            // Every row is set ticked or cleared, so only the named files are generated.
            foreach (DataGridViewRow row in grid.Rows)
                row.Cells["chk"].Value = files.Contains((string)row.Cells["nombre"].Value);
        }

        private static JObject Drawing(string path) => JObject.Parse(File.ReadAllText(path));

        [Fact]
        public void MakesADrawingOfThePartWithTheChosenViewsScaleAndDimensions()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            string output = Path.Combine(folder, "planos");
            using (var form = Open(app, output, "1:2"))
            {
                // The right view is left out; the isometric is dragged on the preview to the sheet's left.
                Ui.Get<System.Collections.Generic.List<CheckBox>>(form, "_viewChecks").Single(c => c.Text.Contains("Derecha")).Checked = false;
                // PosX is a fraction of the sheet width: 0.1 gives an x of 0.1 × width, as the
                // check on the third view below shows.
                var iso = Ui.Get<System.Collections.Generic.List<ViewDefinition>>(form, "_views").Single(v => v.SwViewName == "*Isometric");
                iso.PosX = 0.1;
                Ui.Click(form, "BtnGenerate_Click");
            }

            var drawing = Drawing(Path.Combine(output, "eje.SLDDRW"));
            var sheet = drawing["sheets"][0];
            var views = sheet["views"].ToList();
            Assert.Equal(new[] { "*Front", "*Top", "*Isometric" }, views.Select(v => (string)v["orientation"]));
            // Each view's scale is stored as a numerator and denominator pair, and 1:2 must give
            // 0.5 for all three views.
            Assert.Equal(new[] { 0.5, 0.5, 0.5 }, views.Select(v => (double)v["scale"][0] / (double)v["scale"][1]));
            Assert.Equal(0.1 * (double)sheet["width"], (double)views[2]["x"], 6);
            Assert.All(views, v => Assert.EndsWith("eje.sldprt", (string)v["model"]));
            // Marked dimensions are imported into every view; the repeats are hidden.
            var shown = views.SelectMany(v => v["dimensions"]).Where(d => !(bool)d["hidden"]).Select(d => (string)d["name"]).ToList();
            // Across all views only these two dimension names stay visible.
            Assert.Equal(new[] { "D1@Croquis1", "D1@Saliente-Extruir1" }, shown.OrderBy(n => n));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(output, "eje.pdf")));
        }

        [Fact]
        public void TheAutomaticScaleFitsTheModelInItsViewSlot()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            using (var form = Open(app, folder, "Automática"))
            {
                var model = (ModelDoc2)app.ActiveDoc;
                // A 200 mm shaft on an A3 sheet: four views leave a 110 mm slot (1:2), one view a 219 mm slot (1:1).
                Assert.Equal((1.0, 2.0), ((double, double))Ui.Call(form, "CalcularEscalaAutomatica", model, 4, null));
                Assert.Equal((1.0, 1.0), ((double, double))Ui.Call(form, "CalcularEscalaAutomatica", model, 1, null));
                Assert.True((bool)Ui.Call(typeof(FormGeneradorPlanos), "IsAutomaticScaleText", "Automática"));
                // ParseScale reports whether the text is a valid ratio. "2.5:1" passes and a dash
                // separator does not.
                Assert.True((bool)Ui.Call(typeof(FormGeneradorPlanos), "ParseScale", "2.5:1", 0.0, 0.0));
                Assert.False((bool)Ui.Call(typeof(FormGeneradorPlanos), "ParseScale", "1-2", 0.0, 0.0));
                // A decimal comma, as a Spanish user writes it.
                var scale = new object[] { "1:2,5", 0.0, 0.0 };
                // The argument array is passed whole so the parsed parts written into it can be
                // read back. Slot 2 receives 2.5 from "1:2,5".
                Assert.True((bool)Ui.Call(typeof(FormGeneradorPlanos), "ParseScale", scale));
                Assert.Equal(2.5, (double)scale[2]);
            }
        }

        [Fact]
        public void EachChosenComponentOfTheAssemblyGetsItsFiles()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            string output = Path.Combine(folder, "planos");
            using (var form = Open(app, output, "Automática"))
            {
                Ui.Get<CheckBox>(form, "_chkExportDxf").Checked = true;
                // Only two components are ticked, so the bearing part must get no files.
                Check(form, "chapa.sldprt", "eje.sldprt");
                Ui.Click(form, "BtnGenerate_Click");
            }

            foreach (string name in new[] { "chapa", "eje" })
                foreach (string ext in new[] { ".SLDDRW", ".pdf", ".dxf" })
                    Assert.True(File.Exists(Path.Combine(output, name + ext)), name + ext);
            Assert.False(File.Exists(Path.Combine(output, "rodamiento.SLDDRW")));
            var chapaSheet = Drawing(Path.Combine(output, "chapa.SLDDRW"))["sheets"][0];
            Assert.All(chapaSheet["views"], v => Assert.EndsWith("chapa.sldprt", (string)v["model"]));
            // The chapa drawing holds four views, all of chapa.sldprt.
            Assert.Equal(4, chapaSheet["views"].Count());
            // The automatic scale is set on the sheet after the views are inserted; the views follow it.
            int e = 0, w = 0;
            // Reopening the saved drawing checks the scale actually stored. With the automatic
            // choice the sheet and every view must be at 0.5.
            var drawing = (DrawingDoc)new SldWorksClass().OpenDoc6(Path.Combine(output, "chapa.SLDDRW"), 3, 0, "", ref e, ref w);
            var sheetView = (View)drawing.GetFirstView();
            Assert.Equal(0.5, sheetView.ScaleDecimal, 6);
            for (var view = (View)sheetView.GetNextView(); view != null; view = (View)view.GetNextView())
                Assert.Equal(0.5, view.ScaleDecimal, 6);
        }

        [Fact]
        public void ScopeAndNamingAreChosenApart()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            string output = Path.Combine(folder, "planos");
            using (var form = Open(app, output, "1:1"))
            {
                // Scope and naming are separate radio groups, so setting the naming option must
                // leave the scope choice checked.
                Ui.Get<RadioButton>(form, "_rbSoloPiezas").Checked = true;
                Ui.Get<RadioButton>(form, "_rbNomDoc").Checked = true;
                Assert.True(Ui.Get<RadioButton>(form, "_rbSoloPiezas").Checked);
                var names = Ui.Get<DataGridView>(form, "_dgvComponents").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["nombre"].Value).ToList();
                // With this scope the grid lists only the three part files.
                Assert.Equal(new[] { "chapa.sldprt", "eje.sldprt", "rodamiento.sldprt" }, names.OrderBy(n => n));
                Check(form, "chapa.sldprt");
                Ui.Click(form, "BtnGenerate_Click");
            }
            Assert.True(File.Exists(Path.Combine(output, "chapa.SLDDRW")));
        }
    }
}
