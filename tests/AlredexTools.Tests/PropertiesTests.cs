/*
 * Tests of the mass-properties form. Open shows the form and runs the message loop until
 * _currentData is set, because the form fills it only after queued work has run. The figures are
 * compared with fixed tolerances, given as decimal digits. Compare and face-area checks call the
 * private button handlers directly, and the CSV and HTML exports write into the copied model
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class PropertiesTests
    {
        private static FormAnalisisPropiedades Open(SldWorksClass app)
        {
            var form = new FormAnalisisPropiedades(app);
            form.Show();
            Ui.PumpUntil(() => Ui.Get<MassData>(form, "_currentData") != null);
            return form;
        }

        [Fact]
        public void ShowsTheFiguresOfTheActiveConfiguration()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Open(app))
            {
                var data = Ui.Get<MassData>(form, "_currentData");
                Assert.True(data.IsValid);
                Assert.Equal("Default", data.ConfigName);
                // Compared to 6 decimal places; the density is compared to 3.
                Assert.Equal(1.116836, data.MassKg, 6);
                Assert.Equal(7900, data.DensityKgM3, 3);
                Assert.Equal(100.0, data.CogZ, 6);
                Assert.Equal("AISI 304", data.Material);
            }
        }

        [Fact]
        public void AnAssemblyAddsUpItsComponents()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = Open(app))
            {
                var data = Ui.Get<MassData>(form, "_currentData");
                // The suppressed bearing does not count; the sub-assembly adds its shaft and two bearings.
                Assert.Equal(2 * 0.324990 + 1.116836 + 2 * 0.061767, data.MassKg, 5);
                // The assembly has no material of its own and no Material property.
                Assert.Equal("—", data.Material);
            }
        }

        [Fact]
        public void CompareRestoresTheActiveConfigurationAndExports()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            var model = (ModelDoc2)app.ActiveDoc;
            using (var form = Open(app))
            {
                // Comparing walks the configurations; the test waits on the _computing flag until
                // that work ends.
                Ui.Click(form, "BtnCompare_Click");
                Ui.PumpUntil(() => !Ui.Get<bool>(form, "_computing"));

                Assert.Equal("Default", model.GetActiveConfiguration().Name);
                var grid = Ui.Get<DataGridView>(form, "_grid");
                Assert.Equal(new[] { "Default", "Largo" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                // Row 1 is Largo and cell 1 its mass. The comma is swapped so the check holds
                // under cultures that use a decimal comma.
                Assert.Equal("1.6753", ((string)grid.Rows[1].Cells[1].Value).Replace(',', '.'));

                string csv = Path.Combine(folder, "configs.csv");
                Ui.Call(form, "ExportCsv", csv, ';');
                string[] lines = File.ReadAllLines(csv);
                // One header line plus one line for each of the two configurations.
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("Configuración;Masa (kg)", lines[0]);
                string html = Path.Combine(folder, "configs.html");
                Ui.Call(form, "ExportHtml", html);
                Assert.Contains("<td>Largo</td>", File.ReadAllText(html));
            }
        }

        [Fact]
        public void SumsTheAreaOfTheSelectedFaces()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            var part = (PartDoc)app.ActiveDoc;
            using (var form = Open(app))
            {
                Ui.Click(form, "BtnCalcSel_Click");
                // With nothing selected, the area label shows a dash.
                Assert.Equal("—", Ui.Get<Label>(form, "_lblSelAreaVal").Text);

                // Picks faces 1 and 2 of the first body. Select4 with true adds each face to the
                // selection instead of replacing it.
                var faces = ((object[])((Body2)((object[])part.GetBodies2(0, true))[0]).GetFaces()).Cast<Face2>().ToArray();
                ((Entity)faces[1]).Select4(true, null);
                ((Entity)faces[2]).Select4(true, null);
                Ui.Click(form, "BtnCalcSel_Click");

                Assert.Equal("2 caras seleccionadas", Ui.Get<Label>(form, "_lblSelAreaInfo").Text);
                // GetArea is in square metres, and × 1e6 gives mm². This is the reference sum the
                // label must show.
                Assert.Equal(1413.8, (faces[1].GetArea() + faces[2].GetArea()) * 1e6, 1);
                // The label shows two decimals and the mm² unit.
                Assert.Equal("1413.80 mm²", Ui.Get<Label>(form, "_lblSelAreaVal").Text.Replace(',', '.'));
            }
        }
    }
}
