/*
 * Tests of the production-list form on fresh copies of the sample models. Each test builds a
 * FormListaProduccion and calls its private RunAnalysis by reflection. It then reads the private
 * row objects back through Ui by field and property name. Toggles and the scope combo are changed
 * directly, and the rows are read again without another analysis, so the form must rebuild its
 * rows on each change. Those choices are written to the shared AlredexSettings.Current, so tests
 * that change them put back a new ListaProduccionSettings for the tests that follow.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GarsaLor;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class ProductionListTests
    {
        /// <summary>
        /// Shows the form before analysing; the caller disposes the returned form.
        /// </summary>
        private static FormListaProduccion Analyse(SldWorksClass app)
        {
            var form = new FormListaProduccion(app);
            form.Show();
            Ui.Call(form, "RunAnalysis");
            return form;
        }

        /// <summary>
        /// _viewRows holds the rows as displayed, after grouping and filtering.
        /// </summary>
        private static IList Rows(FormListaProduccion form) => Ui.Get<IList>(form, "_viewRows");

        [Fact]
        public void AnalysesTheAssemblyGroupingRepeatedPartsWithTheirFlatSize()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = Analyse(app))
            {
                var rows = Rows(form);
                // With grouping on and suppressed parts left out, the two chapa instances become
                // one row with Quantity 2. Two of the three rodamiento instances likewise become
                // one row; the third is suppressed and comes back once suppressed parts are shown
                // below.
                Assert.Equal(new object[] { "chapa", "grupo_eje", "eje", "rodamiento" }, Ui.Column(rows, "FileName"));
                Assert.Equal(new object[] { 2, 1, 1, 2 }, Ui.Column(rows, "Quantity"));
                object chapa = rows[0];
                Assert.True(Ui.Get<bool>(chapa, "IsSheetMetal"));
                Assert.True(Ui.Get<bool>(chapa, "IsBent"));
                Assert.Equal("2", Ui.Get<string>(chapa, "Thickness"));
                // The flat size reads width x height x thickness in mm, and its last figure
                // matches the Thickness value of 2.
                Assert.Equal("150 x 138 x 2 mm", Ui.Get<string>(chapa, "FlatDimensions"));
                Assert.Equal("SAE 1010", Ui.Get<string>(chapa, "Material"));
                // The grouped row keeps one selection id per instance it merges, so there are two
                // for the two chapa instances.
                Assert.Equal(2, Ui.Get<System.Collections.Generic.List<string>>(chapa, "SelectIds").Count);
                // The flat pattern was unsuppressed only to measure it.
                var part = ((object[])app.GetDocuments()).OfType<PartDoc>().First(d => ((ModelDoc2)d).GetTitle() == "chapa.sldprt");
                // Compares one coordinate of the part's bounding box with the value it has while
                // the flat pattern is suppressed.
                Assert.Equal(0.04, ((double[])part.GetPartBox(true))[4]);
            }
        }

        [Fact]
        public void TogglesRegroupTheRowsWithoutAnalysingAgain()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            using (var form = Analyse(app))
            {
                // Ungrouped, each instance has its own row, so chapa and rodamiento each appear
                // twice.
                Ui.Get<AlredexToggleChip>(form, "_tglAgrupar").Checked = false;
                Assert.Equal(new object[] { "chapa", "chapa", "grupo_eje", "eje", "rodamiento", "rodamiento" }, Ui.Column(Rows(form), "FileName"));

                Ui.Get<AlredexToggleChip>(form, "_tglSoloChapas").Checked = true;
                Ui.Get<AlredexToggleChip>(form, "_tglIncluirSubensamblajes").Checked = false;
                // Only sheet metal and no subassemblies leaves just the two chapa instances.
                Assert.Equal(new object[] { "chapa", "chapa" }, Ui.Column(Rows(form), "FileName"));

                Ui.Get<AlredexToggleChip>(form, "_tglOmitirSuprimidos").Checked = false;
                Ui.Get<AlredexToggleChip>(form, "_tglSoloChapas").Checked = false;
                // Showing suppressed parts brings back the third rodamiento.
                Assert.Equal(3, Ui.Column(Rows(form), "FileName").Count(n => (string)n == "rodamiento"));
                // The toggle was written through to the shared settings, which is why they are
                // reset below.
                Assert.False(AlredexSettings.Current.ListaProduccion.AgruparIguales);
            }
            AlredexSettings.Current.ListaProduccion = new ListaProduccionSettings();
        }

        [Fact]
        public void ASuppressedSubassemblyIsListedAsAnAssemblyWhenSuppressedOnesAreShown()
        {
            var app = TestEnvironment.OpenApp(out _, "soporte.sldasm");
            var assembly = (AssemblyDoc)app.ActiveDoc;
            ((object[])assembly.GetComponents(true)).Cast<Component2>().Single(c => c.Name2.StartsWith("grupo_eje")).SetSuppression2(0);
            using (var form = new FormListaProduccion(app))
            {
                form.Show();
                Ui.Get<AlredexToggleChip>(form, "_tglOmitirSuprimidos").Checked = false;
                Ui.Call(form, "RunAnalysis");
                // The reset is done before the assertions, so a failing assertion does not leave
                // the changed toggle for other tests.
                AlredexSettings.Current.ListaProduccion = new ListaProduccionSettings();
                object grupo = Rows(form).Cast<object>().Single(r => Ui.Get<string>(r, "FileName") == "grupo_eje");
                // Although suppressed, the subassembly still gets its own row, typed as an
                // assembly.
                Assert.True(Ui.Get<bool>(grupo, "IsAssembly"));
                Assert.Equal("Subensamblaje", Ui.Get<string>(grupo, "Type"));
            }
        }

        [Fact]
        public void APartIsListedForTheChosenConfigurationScope()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            using (var form = Analyse(app))
            {
                // The first scope lists only the active configuration.
                Assert.Equal(new object[] { "Default" }, Ui.Column(Rows(form), "Config"));
                var scope = Ui.Get<ComboBox>(form, "_cbScope");
                scope.SelectedIndex = 1;
                Assert.Equal(new object[] { "Default", "Largo" }, Ui.Column(Rows(form), "Config"));
                // Picks the scope entry whose text names Largo, which lists just that
                // configuration.
                scope.SelectedIndex = scope.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains("Largo"));
                Assert.Equal(new object[] { "Largo" }, Ui.Column(Rows(form), "Config"));
                // Listing other configurations does not leave the model switched away from its
                // active one.
                Assert.Equal("Default", ((ModelDoc2)app.ActiveDoc).GetActiveConfiguration().Name);
                scope.SelectedIndex = 0;
            }
            AlredexSettings.Current.ListaProduccion = new ListaProduccionSettings();
        }

        [Fact]
        public void ExportsCsvHtmlAndExcelXml()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = Analyse(app))
            {
                // All three exports go to the copied model folder, so nothing outside the
                // temporary folder is written.
                string csv = Path.Combine(folder, "lista.csv"), html = Path.Combine(folder, "lista.html"), xml = Path.Combine(folder, "lista.xml");
                Ui.Call(form, "ExportCsvFile", csv);
                Ui.Call(form, "ExportHtmlFile", html);
                Ui.Call(form, "ExportExcelXmlFile", xml);

                string[] lines = File.ReadAllLines(csv);
                // One header line plus the four grouped rows, with fields separated by semicolons.
                Assert.Equal(5, lines.Length);
                Assert.Contains("chapa;", lines[1]);
                Assert.Contains("150 x 138 x 2 mm", lines[1]);
                Assert.Contains("rodamiento", File.ReadAllText(html));
                XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
                var rows = XDocument.Load(xml).Descendants(ss + "Row").ToList();
                Assert.True(rows.Count >= 5);
                Assert.Contains(rows, r => r.Descendants(ss + "Data").Any(d => d.Value == "grupo_eje"));
            }
        }
    }
}
